/*
 * Lists the cloud regions tenants can live in as a smart enum; each carries a sequential integer
 * value, a lowercase short name such as eastus and a display name such as East US, and JSON uses
 * the name.
 */
using Ardalis.SmartEnum;
using System;
using Ardalis.SmartEnum.JsonNet;
using SOLVOTOR.CalvaVex.Environment.Management.Helpers;
using Newtonsoft.Json;

namespace SOLVOTOR.CalvaVex.Environment.Management
{
    [JsonConverter(typeof(SmartEnumNameConverter<Region, int>))]
    public sealed class Region : SmartEnum<Region>
    {
        /// <summary>
        /// Declared before the instances so it is already 1 when EastUs is built; values then run 1
        /// to 6 in declaration order, and reordering the fields changes every value.
        /// </summary>
        private static int _valueCounter = 1;

        public static readonly Region EastUs = new(nameof(EastUs), "eastus", "East US");
        public static readonly Region WestEurope = new(nameof(WestEurope), "westeurope", "West Europe");
        public static readonly Region AustraliaEast = new(nameof(AustraliaEast), "australiaeast", "Australia East");
        public static readonly Region EastAsia = new(nameof(EastAsia), "eastasia", "East Asia");
        public static readonly Region UkSouth = new(nameof(UkSouth), "uksouth", "UK South");
        public static readonly Region FranceCentral = new(nameof(FranceCentral), "francecentral", "France Central");

        private Region(string name, string shortName, string longName)
            : base(name, _valueCounter++)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; }

        public string LongName { get; }
    }
}
