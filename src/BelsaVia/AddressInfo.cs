using System;
using System.IO;

namespace BelsaVia
{
    /// <summary>
    /// The company's address and logo that the reports print on their cover and header, kept as
    /// companyInfo.json. The logo is kept in the file as Base64 text of the image file's bytes.
    /// </summary>
    public class AddressInfo
    {
        public string Company { get; set; } = "";
        public string Address1 { get; set; } = "";
        public string Address2 { get; set; } = "";
        public string City { get; set; } = "";
        public string State { get; set; } = "";
        public string Zip { get; set; } = "";
        public string Country { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Fax { get; set; } = "";
        public string LogoImage { get; set; }

        /// <summary>Null when no logo is set.</summary>
        public byte[] GetLogoImageBytes() => string.IsNullOrEmpty(LogoImage) ? null : Convert.FromBase64String(LogoImage);

        public void SetLogoImageBytes(string imageFile) => LogoImage = Convert.ToBase64String(File.ReadAllBytes(imageFile));
    }
}
