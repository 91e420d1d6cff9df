namespace SDK.error
{
    public class YopSubError
    {
        /// <summary>
        /// This form leaves code and message null until they are assigned.
        /// </summary>
        public YopSubError() { }
        public YopSubError(string code, string message)
        {
            this.code = code;
            this.message = message;
        }

        public string code { get; set; }
        public string message { get; set; }
    }
}
