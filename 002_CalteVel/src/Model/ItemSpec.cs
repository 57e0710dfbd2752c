using System.Collections.Generic;

namespace CalteVel.Model
{
    /// <summary>
    /// Specification data of one classification; SpecificationService writes each property as a
    /// parameter of the same name.
    /// </summary>
    public class ItemSpec
    {
        public string NS_Code { get; set; }
        public string NRM_Code { get; set; }
        public string Uniclass { get; set; }
        public string ICONClassificationIDVersion { get; set; }
        public int? ICONItemVersion { get; set; }
        public string ICONItemStatus { get; set; }
        public string ICONFamilyStatus { get; set; }
        public int ICONFamilyVersion { get; set; }
        public Dictionary<string, string> OtherParameters { get; set; } = new Dictionary<string, string>();
    }

    public class ItemSpecResult
    {
        public List<ItemSpec> ItemSpecs { get; set; }
    }

    /// <summary>
    /// One entry of the GetItemSpec request body.
    /// </summary>
    public class SpecImportPost
    {
        public string Classification { get; set; }
        public string ICONFamilyVersion { get; set; }
    }

    /// <summary>
    /// Returned by MainViewModel.SignOut(silently:).
    /// </summary>
    public class SignOutResult
    {
    }
}
