using Torritix.TechHub.Sdk.Metadata;

namespace Example
{
    /// <summary>
    /// The metadata of the sample datatype
    /// </summary>
    public sealed partial class DiskUsage : IMetadataProvider<IDatatypeMetadata>
    {
        public IDatatypeMetadata Metadata { get; } = new DatatypeMetadata("example.disk-usage");
    }
}
