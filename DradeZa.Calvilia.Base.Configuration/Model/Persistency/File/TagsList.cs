using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Configuration.Model.Persistency.File
{
    /// <summary>
    /// Represents a collection of <see cref="string"/> instances
    /// </summary>
    [CollectionDataContract(Name = "tags", ItemName = "tag", Namespace = "http://schemas.example/Configuration/ConfigurationSchema.xsd")]
    internal class TagsList : HashSet<string>
    {
    }
}
