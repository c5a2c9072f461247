/*
 * Stand-in for the cloud role host: not the host itself, only what the library calls of it.
 * The role is read from the environment variables ROLE_DEPLOYMENT_ID, ROLE_NAME, ROLE_INSTANCE_ID
 * and ROLE_EMULATED; the role is available while ROLE_DEPLOYMENT_ID is set, and otherwise they
 * throw InvalidOperationException. A configuration setting is the variable named exactly as its
 * key. RaiseStopping lets the host part raise Stopping, as the host does on shutdown.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        public static event EventHandler<RoleEnvironmentStoppingEventArgs> Stopping;

        public static bool IsAvailable => Environment.GetEnvironmentVariable("ROLE_DEPLOYMENT_ID") != null;

        public static string DeploymentId => Read("ROLE_DEPLOYMENT_ID");

        public static bool IsEmulated => bool.TryParse(Read("ROLE_EMULATED"), out var emulated) && emulated;

        public static RoleInstance CurrentRoleInstance =>
            new RoleInstance(Read("ROLE_INSTANCE_ID"), new Role(Read("ROLE_NAME")));

        public static string GetConfigurationSettingValue(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? throw new KeyNotFoundException("No configuration setting " + key);
        }

        /// <summary>Raises Stopping, as the host does when the role shuts down.</summary>
        public static void RaiseStopping()
        {
            Stopping?.Invoke(null, new RoleEnvironmentStoppingEventArgs());
        }

        private static string Read(string variable)
        {
            if (!IsAvailable)
                throw new InvalidOperationException("The role environment is not available.");
            return Environment.GetEnvironmentVariable(variable);
        }
    }

    public class RoleInstance
    {
        public RoleInstance(string id, Role role) { Id = id; Role = role; }
        public string Id { get; }
        public Role Role { get; }
    }

    public class Role
    {
        public Role(string name) { Name = name; }
        public string Name { get; }
    }

    public class RoleEnvironmentStoppingEventArgs : EventArgs { }
}
