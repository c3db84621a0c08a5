/*
 * Keeps the display state of one device row for a WPF view: the name and version texts, the
 * enabled, visibility and cursor settings for the row's buttons, and the firmware-update progress
 * values and status labels. Most setters store the new value and then raise PropertyChanged with
 * the property's name through FirePropertyChanged, so bound controls refresh. The
 * LatestVersion_Text setter also sets btnReleaseNote_IsEnabled, so assigning a latest version text
 * is what turns the release-note button on or off. Device, lastDeviceFirmwareVesrion,
 * ReleaseNoteLink and IsActive are plain auto-properties that raise no notification.
 * btnLatestVersion_Content and btnLatestVersion_Margin are computed on every read and have no
 * setter.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRio;
using Messages;
using RenriVel;
using ELLEVIOUtils;

namespace UpdaterUI
{
    public class SampleDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Plain auto-property: replacing it raises no PropertyChanged, so a binding to it will not
        /// see the new object.
        /// </summary>
        public Device Device { get; set; }
        private bool _IsDefaultDevice;

        /// <summary>
        /// Written as ELLEVIOUtils.Version because both System and ELLEVIOUtils are imported, and a
        /// bare Version would be ambiguous with System.Version. Assigning it raises no
        /// notification.
        /// </summary>
        public ELLEVIOUtils.Version lastDeviceFirmwareVesrion { get; set; }

        public string ReleaseNoteLink { get; set; }

        public bool IsDefaultDevice
        {
            get { return _IsDefaultDevice; }
            set
            {
                // The field is stored before notifying, so a handler that reads IsDefaultDevice
                // during the event already sees the new value. Every notifying setter in this
                // class keeps this store-then-notify order.
                _IsDefaultDevice = value;
                // There is no equality check, so assigning the current value again still raises
                // PropertyChanged and makes bindings reread it.
                FirePropertyChanged("IsDefaultDevice");
            }
        }
        private bool _IsShowMessage;
        public bool IsShowMessage
        {
            get { return _IsShowMessage; }
            set
            {
                _IsShowMessage = value;
                FirePropertyChanged("IsShowMessage");
            }
        }

        private string _Name_Text;
        public string Name_Text
        {
            get { return _Name_Text; }
            set
            {
                _Name_Text = value;
                FirePropertyChanged("Name_Text");
            }
        }

        private string _CurrentVersion_Text;
        public string CurrentVersion_Text
        {
            get { return _CurrentVersion_Text; }
            set
            {
                _CurrentVersion_Text = value;
                FirePropertyChanged("CurrentVersion_Text");
            }
        }

        private bool _btnCurrentVersion_IsEnabled;
        public bool btnCurrentVersion_IsEnabled
        {
            get { return _btnCurrentVersion_IsEnabled; }
            set
            {
                _btnCurrentVersion_IsEnabled = value;
                FirePropertyChanged("btnCurrentVersion_IsEnabled");
            }
        }

        /// <summary>
        /// Holds a bool rather than a System.Windows.Visibility, unlike progressBarDFU_Visibility
        /// below, so binding it to a Visibility target needs a converter such as
        /// BooleanToVisibilityConverter.
        /// </summary>
        private bool _btnCurrentVersion_Visibility;
        public bool btnCurrentVersion_Visibility
        {
            get { return _btnCurrentVersion_Visibility; }
            set
            {
                _btnCurrentVersion_Visibility = value;
                FirePropertyChanged("btnCurrentVersion_Visibility");
            }
        }

        private Cursor _btnCurrentVersion_Cursor;
        public Cursor btnCurrentVersion_Cursor
        {
            get { return _btnCurrentVersion_Cursor; }
            set
            {
                _btnCurrentVersion_Cursor = value;
                FirePropertyChanged("btnCurrentVersion_Cursor");
            }
        }


        private bool _btnLatestVersion_IsEnabled;
        public bool btnLatestVersion_IsEnabled
        {
            get { return _btnLatestVersion_IsEnabled; }
            set
            {
                _btnLatestVersion_IsEnabled = value;
                FirePropertyChanged("btnLatestVersion_IsEnabled");
            }
        }

        private string _btnLatestVersion_Content;
        /// <summary>
        /// Looked up from Language.Instance on every read, so it follows whatever language is
        /// active at that moment. It has no setter and no PropertyChanged is raised for this name,
        /// so a binding picks up a language change only when it rereads the property.
        /// </summary>
        public string btnLatestVersion_Content
        {
            get
            {
                return Language.Instance.GetMessage(MessageType.MSG_CHECK_LATEST_BUTTON);
            }
        }

        private Thickness _btnLatestVersion_Margin;
        /// <summary>
        /// Returns a fresh zero Thickness built on each read; nothing can change it and no
        /// notification is raised for it.
        /// </summary>
        public Thickness btnLatestVersion_Margin
        {
            get
            {
                return new Thickness(0, 0, 0, 0);
            }
        }

        private bool _btnLatestVersion_Visibility;
        public bool btnLatestVersion_Visibility
        {
            get { return _btnLatestVersion_Visibility; }
            set
            {
                _btnLatestVersion_Visibility = value;
                FirePropertyChanged("btnLatestVersion_Visibility");
            }
        }

        private Cursor _btnLatestVersion_Cursor;
        public Cursor btnLatestVersion_Cursor
        {
            get { return _btnLatestVersion_Cursor; }
            set
            {
                _btnLatestVersion_Cursor = value;
                FirePropertyChanged("btnLatestVersion_Cursor");
            }
        }


        private string _LatestVersion_Text;
        /// <summary>
        /// Besides notifying, this setter decides whether the release note can be opened. A null or
        /// empty value, or exactly "N/A", disables btnReleaseNote_IsEnabled; anything else enables
        /// it. For example, "2.1.0" enables it and "N/A" disables it. The comparison is ordinal and
        /// case-sensitive, so "n/a" would enable it.
        /// </summary>
        public string LatestVersion_Text
        {
            get { return _LatestVersion_Text; }
            set
            {
                _LatestVersion_Text = value;
                FirePropertyChanged("LatestVersion_Text");
                // Check Release Note is availble or not.
                if(string.IsNullOrEmpty(this._LatestVersion_Text) || this._LatestVersion_Text.Equals("N/A"))
                {
                    // Assigned through the property rather than the field, so its own
                    // PropertyChanged fires too, right after the LatestVersion_Text notification.
                    this.btnReleaseNote_IsEnabled = false;
                }
                else
                {
                    this.btnReleaseNote_IsEnabled = true;
                }
            }
        }

        private bool _btnUpdate_IsEnabled;
        public bool btnUpdate_IsEnabled
        {
            get { return _btnUpdate_IsEnabled; }
            set
            {
                _btnUpdate_IsEnabled = value;
                FirePropertyChanged("btnUpdate_IsEnabled");
            }
        }
        private Cursor _btnUpdate_Cursor;
        public Cursor btnUpdate_Cursor
        {
            get { return _btnUpdate_Cursor; }
            set
            {
                _btnUpdate_Cursor = value;
                FirePropertyChanged("btnUpdate_Cursor");
            }
        }

        private bool _btnConfigure_IsEnabled;
        public bool btnConfigure_IsEnabled
        {
            get { return _btnConfigure_IsEnabled; }
            set
            {
                _btnConfigure_IsEnabled = value;
                FirePropertyChanged("btnConfigure_IsEnabled");
            }
        }

        private Cursor _btnConfigure_Cursor;
        public Cursor btnConfigure_Cursor
        {
            get { return _btnConfigure_Cursor; }
            set
            {
                _btnConfigure_Cursor = value;
                FirePropertyChanged("btnConfigure_Cursor");
            }
        }

        /// <summary>
        /// Visibility fields default to Visibility.Visible, the enum's zero value, so the progress
        /// bar and the labels typed as Visibility count as visible until a caller assigns
        /// otherwise.
        /// </summary>
        private Visibility _progressBarDFU_Visibility;
        public Visibility progressBarDFU_Visibility
        {
            get { return _progressBarDFU_Visibility; }
            set
            {
                _progressBarDFU_Visibility = value;
                FirePropertyChanged("progressBarDFU_Visibility");
            }
        }

        private double _progressBarDFU_Value;
        public double progressBarDFU_Value
        {
            get { return _progressBarDFU_Value; }
            set
            {
                _progressBarDFU_Value = value;
                FirePropertyChanged("progressBarDFU_Value");
            }
        }

        private string _lbDfuStatusDescription_Text;
        public string lbDfuStatusDescription_Text
        {
            get { return _lbDfuStatusDescription_Text; }
            set
            {
                _lbDfuStatusDescription_Text = value;
                FirePropertyChanged("lbDfuStatusDescription_Text");
            }
        }

        private Visibility _lbDfuStatusDescription_Visibility;
        public Visibility lbDfuStatusDescription_Visibility
        {
            get { return _lbDfuStatusDescription_Visibility; }
            set
            {
                _lbDfuStatusDescription_Visibility = value;
                FirePropertyChanged("lbDfuStatusDescription_Visibility");
            }
        }

        private string _lbBytes_Text;
        public string lbBytes_Text
        {
            get { return _lbBytes_Text; }
            set
            {
                _lbBytes_Text = value;
                FirePropertyChanged("lbBytes_Text");
            }
        }

        private Visibility _lbBytes_Visibility;
        public Visibility lbBytes_Visibility
        {
            get { return _lbBytes_Visibility; }
            set
            {
                _lbBytes_Visibility = value;
                FirePropertyChanged("lbBytes_Visibility");
            }
        }

        private Visibility _lbWarning_Visibility;
        public Visibility lbWarning_Visibility
        {
            get
            {
                return _lbWarning_Visibility;
            }
            set
            {
                _lbWarning_Visibility = value;
                FirePropertyChanged("lbWarning_Visibility");
            }
        }

        private bool _isUpgrading;

        public bool IsUpgrading
        {
            get => _isUpgrading;
            set
            {
                _isUpgrading = value;
                FirePropertyChanged("IsUpgrading");
            }
        }

        /// <summary>
        /// Plain auto-property with no notification, unlike IsUpgrading above.
        /// </summary>
        public bool IsActive { get; set; }

        private ImageSource _Image;
        public ImageSource Image
        {
            get { return _Image; }
            set
            {
                _Image = value;
                FirePropertyChanged("Image");
            }
        }

        private bool _btnImportantInfo_Visibility;
        public bool btnImportantInfo_Visibility
        {
            get { return _btnImportantInfo_Visibility; }
            set
            {
                _btnImportantInfo_Visibility = value;
                FirePropertyChanged("btnImportantInfo_Visibility");
            }
        }

        private bool _btnReleaseNote_Visibility;
        public bool btnReleaseNote_Visibility
        {
            get { return _btnReleaseNote_Visibility; }
            set
            {
                _btnReleaseNote_Visibility = value;
                FirePropertyChanged("btnReleaseNote_Visibility");
            }
        }

        /// <summary>
        /// Normally driven by the LatestVersion_Text setter; a value assigned here directly lasts
        /// only until LatestVersion_Text is assigned again.
        /// </summary>
        private bool _btnReleaseNote_IsEnabled;
        public bool btnReleaseNote_IsEnabled
        {
            get { return _btnReleaseNote_IsEnabled; }
            set
            {
                _btnReleaseNote_IsEnabled = value;
                FirePropertyChanged("btnReleaseNote_IsEnabled");
            }
        }

        /* For WPF HMI */
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Bindings match on the name string, so each literal passed here must equal its property
        /// name exactly. Renaming a property without changing its literal silently stops its
        /// updates. The null check skips raising when no handler is attached, which would otherwise
        /// throw a NullReferenceException.
        /// </summary>
        private void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
