/*
 * Wraps a required username and optional display name, password, token and secret values in a new
 * ManicTimeUser, which is returned as an IUserSource.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Autofac.Features.Indexed;
using Oblatix.ManicTime.Server.Db;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Timelines;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Only the username is required; every other argument defaults to null, so callers supply
        /// just the values they have.
        /// </summary>
        public IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null)
        {
            // Arguments are passed by position, so their order here must match the ManicTimeUser
            // constructor's parameter order.
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }
    }
}
