using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list where one mode at a time is the current one.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private readonly string coverType;
        private readonly int value;
        private string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int value, string item, int number) : base(owner, item, number)
        {
            this.coverType = coverType;
            this.value = value;
        }

        /// <summary>
        /// The current mode; empty before any is set.
        /// </summary>
        public string Current { get { return current; } }

        public void setMode(string mode)
        {
            current = mode;
        }
    }
}
