/*
 * Registers with Autofac the stores and services behind timelines, environments, reports, report
 * groups and tags. Six JsonStore instances are built by hand, one per entity type, each given its
 * own store name, and each is shared for the container's life. Databases and long-lived services
 * such as the timeline service, the activity report database and the lock service are singletons.
 * Helper and editing services get one instance per lifetime scope, so code running in separate
 * scopes gets separate instances. Autofac resolves each type's constructor dependencies when the
 * type is first requested.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Storage;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Timelines, environments, activity reports, groups and tags, kept in the data folder.</summary>
public class TimelinesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // The lambda ignores the component context, so these stores take nothing from the
        // container; the name string is the only thing that differs between the six registrations.
        builder.Register(_ => new JsonStore<Timeline>("Timelines")).SingleInstance();
        builder.Register(_ => new JsonStore<TimelineEnvironment>("TimelineEnvironments")).SingleInstance();
        builder.Register(_ => new JsonStore<Report>("Reports")).SingleInstance();
        builder.Register(_ => new JsonStore<ActivityReportActivity>("Activities")).SingleInstance();
        builder.Register(_ => new JsonStore<ReportGroup>("ReportGroups")).SingleInstance();
        builder.Register(_ => new JsonStore<ReportGroupList>("ReportGroupLists")).SingleInstance();

        builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
        builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
        builder.RegisterType<EntityReportDatabase>().SingleInstance();
        // Registered both as itself and as IActivityReportDatabase; with SingleInstance both
        // resolve to the same object, so callers of either type share its state.
        builder.RegisterType<ActivityReportDatabase>().AsSelf().As<IActivityReportDatabase>().SingleInstance();
        builder.RegisterType<ActivityReader>().As<IActivityReader>().SingleInstance();
        builder.RegisterType<ReportService>().SingleInstance();
        builder.RegisterType<TimelineLockService>().SingleInstance();
        builder.RegisterType<QueryEvaluationService>().As<IQueryEvaluationService>().SingleInstance();

        // These per-scope helpers may depend on the singletons above, but not the other way round:
        // a singleton that took one of them would keep the first scope's instance for the whole
        // container's life.
        builder.RegisterType<TimelineServiceHelper>().InstancePerLifetimeScope();
        builder.RegisterType<TimelineHandlerHelper>().InstancePerLifetimeScope();
        builder.RegisterType<ActivityService>().InstancePerLifetimeScope();
        builder.RegisterType<TagEditorService>().InstancePerLifetimeScope();
        builder.RegisterType<TagImportService>().InstancePerLifetimeScope();
        builder.RegisterType<ServerTagTimelineService>().InstancePerLifetimeScope();
        builder.RegisterType<TimelinesViewHelper>().InstancePerLifetimeScope();
        builder.RegisterType<ErrorHelper>().InstancePerLifetimeScope();
    }
}
