namespace Obvilix.Setup
{
    public class OSInformation
    {
        /// <summary>
        /// Windows_XP, Windows_Server_2003, Windows_Vista or Windows_7.
        /// </summary>
        public string OSName { get; set; }

        /// <summary>
        /// 32Bit or 64Bit.
        /// </summary>
        public string OSType { get; set; }
    }
}
