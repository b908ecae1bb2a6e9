namespace Calranex.ACI.WAP.TenantExtension.Models
{
    /// <summary>
    /// One link of the VRF - bridge domain - EPG Sankey diagram: from source to target, its width and its column.
    /// </summary>
    public class VrfBdEpg
    {
        /// <summary>
        /// The lowercase names are written as keys unchanged; renaming one changes them.
        /// </summary>
        public string source { get; set; }

        public string target { get; set; }

        public int value { get; set; }

        public int xPos { get; set; }
    }
}
