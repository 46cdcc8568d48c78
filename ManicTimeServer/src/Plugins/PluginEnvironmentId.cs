/*
 * Makes a per-tenant id by overwriting the tail of the base id with the tenant user id's digits,
 * so "abcdef" and 42 give "abcd42"; with no tenant the id is returned unchanged.
 */
namespace Oblatix.ManicTime.Server.Plugins;

public static class PluginEnvironmentId
{
    public static string Create(string environmentId, int? tenantUserId)
    {
        if (tenantUserId == null)
        {
            return environmentId;
        }

        string tenantUserIdPostfix = tenantUserId.ToString()!;
        return environmentId[..^tenantUserIdPostfix.Length] + tenantUserIdPostfix;
    }
}
