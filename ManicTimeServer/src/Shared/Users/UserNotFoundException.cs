using System;

namespace Oblatix.ManicTime.Shared.Users;

public class UserNotFoundException : Exception
{
    /// <summary>
    /// Only this fixed message is carried; no user id is included.
    /// </summary>
    public UserNotFoundException() : base("User not found.")
    {
    }
}
