/*
 * Reads an embedded text resource named relative to this class's namespace and returns its text
 * prefixed with "string:"; path "Images.a.svg" reads WELRINEX.Polux.Forms.Images.a.svg.
 */
using System.Text;
using System.IO;
using System.Reflection;

namespace WELRINEX.Polux.Forms{
    static class SvgStringExtractor{

        internal static string GetStringFromResource(string p_strResourcePath){
            string l_strEmbeddedResourceString = string.Format("{0}.{1}", typeof(SvgStringExtractor).Namespace, p_strResourcePath);
            var l_pAssembly = typeof(SvgStringExtractor).GetTypeInfo().Assembly;
            StringBuilder l_sbVectorSourceString = new StringBuilder("string:");
            // A missing resource yields a null stream, which the StreamReader constructor rejects
            // with ArgumentNullException.
            using (var l_srVectorSourceReader = new StreamReader(l_pAssembly.GetManifestResourceStream(l_strEmbeddedResourceString))){
                l_sbVectorSourceString.Append(l_srVectorSourceReader.ReadToEnd());
            }
            return l_sbVectorSourceString.ToString();
        }
    }
}
