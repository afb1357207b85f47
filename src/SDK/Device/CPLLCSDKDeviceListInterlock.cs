/*
 * Button-list device whose list is built as an interlock list, with its current value and mode
 * passed through to that list.
 */
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("{0}::NEW LIST -> ITEM::{1}, #::{2}", getEntity().Name, item, number));
            return new Extension.CPLLCSDKExtensionUIListInterlock(owner: getOwner(), coverType: getDevice().coverType, value: 100, item: item, number: number);
        }
        /// <summary>
        /// Yields an empty string, never null, when no interlock list is held or that list reports
        /// null.
        /// </summary>
        public string Current { get { return (_list as Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty; } }

        public void setMode(string mode)
        {
            // If the held list is not an interlock list, the mode is logged but not applied.
            onConsole?.Invoke(getEntity().Name + "::setMode -> MODE::" + mode);
            (_list as Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
