/*
 * Holds the state for the sending-information step. HeaderPath, BodyPath and BeginTimer raise
 * change notifications through vmBase. ChangeNameOnly, ForceWireSetup and ScanEncrypt are plain
 * auto properties that raise none, so bound views do not see later changes to them.
 */
using System;


namespace EvviLio.Classes.ViewModel
{
    class vmAddDeviceSetup_SendingInfo : vmBase
    {
        #region Local member
        private String _headerPath;
        private String _bodyPath;
        private Boolean _beginTimer;
        #endregion

        public bool ChangeNameOnly { get; set; }
        public bool ForceWireSetup { get; set; }
        public String ScanEncrypt { get; set; }

        public vmAddDeviceSetup_SendingInfo()
        {
            // Set explicitly to false; ChangeNameOnly and ScanEncrypt keep their defaults of false
            // and null.
            ForceWireSetup = false;
        }

        public String HeaderPath
        {
            get { return _headerPath; }
            set { _headerPath = value; NotifyPropertyChanged("HeaderPath"); }
        }

        public String BodyPath
        {
            get { return _bodyPath; }
            set { _bodyPath = value; NotifyPropertyChanged("BodyPath"); }
        }

        public Boolean BeginTimer
        {
            get { return _beginTimer; }
            set { _beginTimer = value; NotifyPropertyChanged("BeginTimer"); }
        }
    }
}
