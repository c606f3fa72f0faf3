using System.Collections.Generic;

namespace AccountLogin
{
    /// <summary>The outcome of one API call. Failures come back here instead of as exceptions.</summary>
    internal class ApiResult
    {
        public bool Ok;
        /// <summary>The HTTP status; 0 when the server could not be reached.</summary>
        public int Status;
        /// <summary>The server's own error text, or a sentence of ours when there was no answer.</summary>
        public string Error;
        /// <summary>The parsed body, on an error answer too; empty when there was none.</summary>
        public Dictionary<string, object> Data = new Dictionary<string, object>();

        public string Get(string key)
        {
            return Json.Get(Data, key) == null ? null : Json.Str(Data, key);
        }
    }
}
