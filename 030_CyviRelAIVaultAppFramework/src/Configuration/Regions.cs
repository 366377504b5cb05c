/*
 * Defines the fixed cloud regions, each pairing a Region enum value with its integer Id, enum name
 * and region code. It offers lookups over them and ValueOption entries for the configuration
 * editor, and ResolvedConfiguration separately holds four string settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyviRel.AIVaultAppFramework.Configuration;
using SolviVio.Configuration.AdminConfigurations;
using SolviVio.Configuration.JsonEditor;

namespace CyviRel.AIVaultAppFramework.Configuration
{
    public class CloudRegion
    {
        /// <summary>
        /// Enum.GetName returns null for a value that Region does not define, so Name is null in
        /// that case. The constructor always replaces the property initializer's default.
        /// </summary>
        public CloudRegion(Region region, string regionCode)
        {
            Id = (int)region;
            Name = System.Enum.GetName(typeof(Region), (int)region);
            RegionCode = regionCode;
        }

        public string Name { get; } = Region.Undefined.ToString();

        public int Id { get; }

        public string RegionCode { get; } = string.Empty;

        public ValueOption GenerateValueOption()
        {
            return new ValueOption() { Label = Name, Value = Id.ToString() };
        }
    }

    public class CloudRegions : IStableValueOptionsProvider
    {
        public static readonly CloudRegion Undefinied = new CloudRegion(Region.Undefined, string.Empty);
        public static readonly CloudRegion Europe = new CloudRegion(Region.Europe, "westeurope");
        public static readonly CloudRegion UnitedStates = new CloudRegion(Region.UnitedStates, "southcentralus");
        public static readonly CloudRegion Australia = new CloudRegion(Region.Australia, "australiaeast");
        public static readonly CloudRegion Canada = new CloudRegion(Region.Canada, "canadaeast");
        public static readonly CloudRegion UnitedKingdom = new CloudRegion(Region.UnitedKingdom, "uksouth");

        /// <summary>
        /// Static initializers run in textual order, so the region fields must stay above this list
        /// and the list above RegionList, or nulls would appear.
        /// </summary>
        public static List<CloudRegion> CloudRegionList { get; } = new List<CloudRegion>()
        {
            Undefinied, Europe, UnitedStates, Australia, Canada, UnitedKingdom
        };
        /// <summary>
        /// Built once, so regions later added to the public CloudRegionList never show up in
        /// GetOptions.
        /// </summary>
        private static List<ValueOption> RegionList { get; } = CloudRegionList.Select(x => x.GenerateValueOption()).ToList();

        /// <summary>
        /// An Id that is not in the list makes FirstOrDefault return null, and reading Name then
        /// throws. GetCloudRegionCodeById returns null instead, through its null-conditional
        /// access.
        /// </summary>
        public static string GetCloudRegionNameById(int regionId) => CloudRegionList.Where(x => x.Id == regionId).FirstOrDefault().Name;

        public static int GetCloudRegionIdByName(string regionName) => CloudRegionList.Where(x => x.Name.Equals(regionName, System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Id;

        public static string GetCloudRegionCodeById(int regionId) => CloudRegionList.Where(x => x.Id == regionId).FirstOrDefault()?.RegionCode;

        /// <summary>
        /// Matches on Id like GetCloudRegionCodeById but has no null-conditional access, so an
        /// unknown Id throws.
        /// </summary>
        public static string GetCloudRegionCodeByName(int regionName) => CloudRegionList.Where(x => x.Id == regionName).FirstOrDefault().RegionCode;

        public IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context) => RegionList;
    }


    public class ResolvedConfiguration
    {
        public string ExtractUri { get; set; }
        public string MetadataBulkUri { get; set; }
        public string ApiKey { get; set; }
        public string Region { get; set; }
    }
}
