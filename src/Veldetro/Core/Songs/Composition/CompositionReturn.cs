using System.Globalization;
using System.Net;

namespace Veldetro.Core.Songs.Composition
{
    /// <summary>The way back to a composition, carried in a query: "?composition=abc&amp;measure=4".</summary>
    public static class CompositionReturn
    {
        /// <summary>True when the query holds a non-empty composition and a whole measure of 0 or more.</summary>
        public static bool TryRead(string query, out string compositionId, out int measure)
        {
            compositionId = null;
            measure = -1;
            string measureText = null;
            foreach (var pair in (query ?? "").TrimStart('?').Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals < 0) continue;
                string name = WebUtility.UrlDecode(pair.Substring(0, equals));
                string value = WebUtility.UrlDecode(pair.Substring(equals + 1));
                if (name == "composition" && compositionId == null) compositionId = value;
                else if (name == "measure" && measureText == null) measureText = value;
            }
            if (string.IsNullOrEmpty(compositionId)
                || !int.TryParse(measureText, NumberStyles.None, CultureInfo.InvariantCulture, out measure))
            {
                compositionId = null;
                measure = -1;
                return false;
            }
            return true;
        }
    }
}
