/*
 * Maps each deployment stage to its DNS zone: Production and Trial share one zone, Sandbox and
 * Development each have their own, and any other stage throws NotSupportedException.
 */
using System;

namespace SOLVOTOR.CalvaVex.Environment.Management
{
    internal static class Globals
    {
        public static string GetDnsZoneName(Environment environment)
        {
            // Matches on Name, so a stage added to Environment needs its own arm here.
            return environment.Name switch
            {
                nameof(Environment.Production) => "graphics-cloud.example",
                nameof(Environment.Trial) => "graphics-cloud.example",
                nameof(Environment.Sandbox) => "graphics-cloud-sandbox.example",
                nameof(Environment.Development) => "graphics-staging.example",
                _ => throw new NotSupportedException($"No DNS Zone name is configured for environment '{environment.Name}'"),
            };
        }
    }
}
