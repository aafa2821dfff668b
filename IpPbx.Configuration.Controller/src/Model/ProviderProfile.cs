namespace IpPbx.Configuration.Controller.Model
{
    using System.ComponentModel.DataAnnotations;

    using IpPbx.Configuration.Model.Info;

    public partial class ProviderProfile
    {
        /// <summary>
		/// Removed
		/// </summary>
		[Required]
        [Display(Name = "Removed")]
        public bool Removed { get; set; } = false;
    }
}
