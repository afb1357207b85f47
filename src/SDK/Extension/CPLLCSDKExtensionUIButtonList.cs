using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The UI list of 'number' buttons named 'item'.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        private readonly ICPLLCOwner owner;
        private readonly string item;
        private readonly int number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number)
        {
            this.owner = owner;
            this.item = item;
            this.number = number;
        }
    }
}
