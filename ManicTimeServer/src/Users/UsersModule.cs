/*
 * Registers with Autofac, all as singletons, the user, role and team databases, the password
 * hashing and token services, tenant handling, the leave and notification services, and the user
 * service.
 */
using Autofac;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public class UsersModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            _ = builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
            _ = builder.RegisterType<ServerRoleDatabase>().SingleInstance();
            _ = builder.RegisterType<TeamDatabase>().SingleInstance();
            _ = builder.RegisterType<PasswordHasher>().SingleInstance();
            _ = builder.RegisterType<TokenGenerator>().SingleInstance();
            // One HttpContextUserAccessor object serves both IUserAccessor and
            // IAuthorizationTokenAccessor.
            _ = builder.RegisterType<HttpContextUserAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
            _ = builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
            // A single TenantScopeFactory object answers both ITenantAccessor and
            // ITenantScopeFactory, so scopes and the accessor share that one instance's state.
            _ = builder.RegisterType<TenantScopeFactory>().As<ITenantAccessor>().As<ITenantScopeFactory>().SingleInstance();
            // Exposed only as IHostedService, so the host starts it, and other components cannot
            // resolve it by its own type.
            _ = builder.RegisterType<InstallationSecret>().As<IHostedService>().SingleInstance();
            _ = builder.RegisterType<LeaveService>().SingleInstance();
            _ = builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
            _ = builder.RegisterType<NotificationService>().SingleInstance();
            // The discards throw away the registration builder each call returns; no registration
            // is configured any further.
            _ = builder.RegisterType<UserService>().As<IUserService>().AsSelf().SingleInstance();
        }
    }
}
