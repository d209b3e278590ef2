/*
 * Defines the fixed deployment stages as a smart enum, each with a sequential integer value and a
 * short code; JSON reads and writes them by name.
 */
using Ardalis.SmartEnum;
using System;
using Ardalis.SmartEnum.JsonNet;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Newtonsoft.Json;

namespace SOLVOTOR.CalvaVex.Environment.Management
{
    [JsonConverter(typeof(SmartEnumNameConverter<Environment, int>))]
    public sealed class Environment : SmartEnum<Environment>
    {
        /// <summary>
        /// Must stay above the instances: static initializers run in textual order, so Production
        /// gets 1, Sandbox 2, Development 3 and Trial 4.
        /// </summary>
        private static int _valueCounter = 1;

        public static readonly Environment Production = new(nameof(Production), "PRD");
        public static readonly Environment Sandbox = new(nameof(Sandbox), "SBX");
        public static readonly Environment Development = new(nameof(Development), "DEV");
        public static readonly Environment Trial = new(nameof(Trial), "TRIAL");

        private Environment(string name, string shortName)
            : base(name, _valueCounter++)
        {
            ShortName = shortName;
        }

        public string ShortName { get; }
    }
}
