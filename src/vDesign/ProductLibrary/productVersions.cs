using System.IO;
using System.IO.Compression;
using utilsNameSpace;

namespace ProductLibrary {
    /// <summary>
    /// The product data of the library pages: per product, one text file per family listing its
    /// types, fetched from the product data server as one zip per product.
    /// </summary>
    public static class productVersions {
        /// <summary>Downloads the product's zip and unpacks it into its ProductData folder; 0 when done.</summary>
        public static int getCategoriesZip(string product) {
            string folder = config.ProductData + product + @"\";
            Directory.CreateDirectory(folder);
            string zipFile = folder + product + ".zip";
            if (http.getFile(config.DigitalSolutionsProductData + product + ".zip", zipFile) != 0) return 1;
            ZipFile.ExtractToDirectory(zipFile, folder, true);
            File.Delete(zipFile);
            return 0;
        }
    }
}
