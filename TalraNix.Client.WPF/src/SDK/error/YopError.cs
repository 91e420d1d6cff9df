using System.Collections.Generic;

namespace SDK.error
{
    public class YopError
    {
        private List<YopSubError> subErrs = new List<YopSubError>();

        public string code { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Starts as an empty list, but the setter also accepts null.
        /// </summary>
        public List<YopSubError> subErrors { get { return subErrs; } set { subErrs = value; } }
        public string solution { get; set; }
    }
}
