using Autofac;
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
            _ = builder.RegisterType<HttpContextUserAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
            _ = builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
            _ = builder.RegisterType<TenantScopeFactory>().As<ITenantAccessor>().As<ITenantScopeFactory>().SingleInstance();
        }
    }
}
