using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's list of buttons; a subclass picks the kind of list through newList().
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;

        protected Extension.CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;

            // Built last, since an override of newList() reads the owner and the device.
            _list = newList(item, number);
        }

        public ICPLLCOwner getOwner() { return owner; }

        public SOLNOTECListButtonsDevice getDevice() { return device; }

        public SOLNOTECListButtonsDevice getEntity() { return device; }

        protected virtual Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new Extension.CPLLCSDKExtensionUIButtonList(owner: getOwner(), item: item, number: number);
        }
    }
}
