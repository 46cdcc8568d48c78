using System;
using System.IO;
using Autofac;

namespace Oblatix.ManicTime.Server;

public static class ServerApp
{
    /// <summary>
    /// The default is resolved against the current directory at type load and is not created until
    /// the setter runs.
    /// </summary>
    private static string _dataFolder = Path.GetFullPath("Data");

    public static ILifetimeScope Container { get; set; }

    /// <summary>The folder that holds all of the server's state: settings, stores and screenshots.</summary>
    public static string DataFolder
    {
        get => _dataFolder;
        set
        {
            // Stored as a full path so later changes of the current directory do not move it;
            // CreateDirectory does nothing if the folder exists.
            _dataFolder = Path.GetFullPath(value);
            Directory.CreateDirectory(_dataFolder);
        }
    }
}

public class InternalAppException : Exception
{
    public InternalAppException(string message) : base(message)
    {
    }
}
