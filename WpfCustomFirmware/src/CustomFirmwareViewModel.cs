/*
 * Backs the custom firmware configuration window. It exposes localized labels, the chosen file
 * paths and the commands, and raises PropertyChanged on each set so bound controls refresh. The
 * browse commands only store the picked path in textBlockCustomFirmwareFile, textBlockKey or
 * textBlockEF. SaveCommand reads the key file and RSA-decrypts it into a password, then uses that
 * password to decrypt the firmware package into a JSON description under the relative folder
 * "custom". It deserializes that description, writes the embedded firmware bytes beside it and
 * records the result in the shared CustomFirmwareModel.Instance. Save, when it succeeds, and Close
 * both raise CloseEvent when a handler is attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using RenriVel;
using Messages;
using Microsoft.Win32;
using ELLEVIOUtils;

namespace WpfCustomFirmware
{
    public class CustomFirmwareViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every label is read from Language.Instance once, here, so the texts follow the language
        /// that is active when the view model is built. When the shared model already has a
        /// firmware path, the previous package and key paths are shown again, so the user can press
        /// Save without browsing again.
        /// </summary>
        public CustomFirmwareViewModel()
        {
            //Custom firmware labels
            windowCustomFirmwareConfigurationTitle = Language.Instance.GetMessage(MessageType.CustomFirmwareConfiguration);
            lblCustomFirmwarePathContent = Language.Instance.GetMessage(MessageType.CustomFirmwarePath);
            btnCustomFirmwareBrowseContent = Language.Instance.GetMessage(MessageType.Browse);

            btnKeyBrowseContent = Language.Instance.GetMessage(MessageType.Browse);
            btnOkContent = Language.Instance.GetMessage(MessageType.OK);
            btnCancelContent = Language.Instance.GetMessage(MessageType.Cancel);
            textBlockCustomFirmwareFile = "";
            textBlockKey = "";
            //Device Config labels

            lblErasePath = Language.Instance.GetMessage(MessageType.EraseFilePath);
            lblEFPath = Language.Instance.GetMessage(MessageType.EFFilePath);
            lblDeviceSelection = Language.Instance.GetMessage(MessageType.DeviceSelection);
            lblEncryption = Language.Instance.GetMessage(MessageType.Encryption);
            btnEFBrowseContent = Language.Instance.GetMessage(MessageType.Browse);
            if (CustomFirmwareModel.Instance.IsEnabled)
            {
                textBlockCustomFirmwareFile = CustomFirmwareModel.Instance.CustomFirmwareFilePath;
                textBlockKey = CustomFirmwareModel.Instance.KeyPath;
            }
        }
        #region Private fields
        /// <summary>
        /// Relative path, so it resolves against the process's current working directory. The
        /// decrypted description and the extracted firmware file both go there.
        /// </summary>
        static readonly string customFirmwarePath = "custom";
        /// <summary>
        /// Temporary name of the decrypted description, which Save deletes again after it reads the
        /// description successfully.
        /// </summary>
        static readonly string customFirmwareDescriptionFileName = "CustomFirmware.json";
        /// <summary>
        /// Fixed middle part of the extracted firmware file name; see the name built in
        /// SaveCommand.
        /// </summary>
        static readonly string customFirmwareDFUName = "CustomFirmware";


        private string _windowCustomFirmwareConfigurationTitle;
        private string _lblCustomFirmwarePathContent;
        private string _btnCustomFirmwareBrowseContent;
        private string _btnKeyBrowseContent;
        private string _btnEFBrowseContent;
        private string _btnOkContent;
        private string _btnCancelContent;

        private string _textBlockCustomFirmwareFile;

        private String _textBlockEF;
        private String _textBlockKey;

        //Device Config fields
        private string _lblErasePath;
        private string _lblEFPath;
        private string _lblDeviceSelection;

        private string _selectedDeviceStringProperty;

        bool _efEnabled;

        private string _lblEncryption;
        private bool _isEncryptionEnabled;
        #endregion

        #region Public properties
        /// <summary>
        /// Raised to ask the owning view to close. It stays null until someone subscribes, which is
        /// why both invocations are guarded.
        /// </summary>
        public event Action CloseEvent;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name passed in must match the public property name exactly, or bindings to that
        /// property will not refresh.
        /// </summary>
        private void FirePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// This property and the ones that follow share the same shape: store the value, then
        /// notify under the property's own name.
        /// </summary>
        public string windowCustomFirmwareConfigurationTitle
        {
            get
            {
                return _windowCustomFirmwareConfigurationTitle;
            }
            set
            {
                _windowCustomFirmwareConfigurationTitle = value;
                FirePropertyChanged("windowCustomFirmwareConfigurationTitle");
            }
        }

        public string lblCustomFirmwarePathContent
        {
            get
            {
                return _lblCustomFirmwarePathContent;
            }
            set
            {
                _lblCustomFirmwarePathContent = value;
                FirePropertyChanged("lblCustomFirmwarePathContent");
            }
        }

        public string btnCustomFirmwareBrowseContent
        {
            get
            {
                return _btnCustomFirmwareBrowseContent;
            }
            set
            {
                _btnCustomFirmwareBrowseContent = value;
                FirePropertyChanged("btnCustomFirmwareBrowseContent");
            }
        }
        public string btnKeyBrowseContent
        {
            get
            {
                return _btnKeyBrowseContent;
            }
            set
            {
                _btnKeyBrowseContent = value;
                FirePropertyChanged("btnKeyBrowseContent");
            }
        }
        public string btnEFBrowseContent
        {
            get
            {
                return _btnEFBrowseContent;
            }
            set
            {
                _btnEFBrowseContent = value;
                FirePropertyChanged("btnEFBrowseContent");
            }
        }

        public string btnOkContent
        {
            get
            {
                return _btnOkContent;
            }
            set
            {
                _btnOkContent = value;
                FirePropertyChanged("btnOkContent");
            }
        }

        public string btnCancelContent
        {
            get
            {
                return _btnCancelContent;
            }
            set
            {
                _btnCancelContent = value;
                FirePropertyChanged("btnCancelContent");
            }
        }

        /// <summary>
        /// Written by CustomFirmwareFileBrowseCommand and by the constructor, and read by
        /// SaveCommand as the encrypted package to open.
        /// </summary>
        public string textBlockCustomFirmwareFile
        {
            get
            {
                return _textBlockCustomFirmwareFile;
            }
            set
            {
                _textBlockCustomFirmwareFile = value;
                FirePropertyChanged("textBlockCustomFirmwareFile");
            }
        }
        /// <summary>
        /// Filled only by EFBrowseCommand.
        /// </summary>
        public string textBlockEF
        {
            get
            {
                return _textBlockEF;
            }
            set
            {
                _textBlockEF = value;
                FirePropertyChanged("textBlockEF");
            }
        }
        /// <summary>
        /// Path of the RSA-encrypted key file that SaveCommand reads.
        /// </summary>
        public string textBlockKey
        {
            get
            {
                return _textBlockKey;
            }
            set
            {
                _textBlockKey = value;
                FirePropertyChanged("textBlockKey");
            }
        }
        public string lblErasePath
        {
            get
            {
                return _lblErasePath;
            }
            set
            {
                _lblErasePath = value;
                FirePropertyChanged("lblErasePath");
            }
        }
        public string lblEFPath
        {
            get
            {
                return _lblEFPath;
            }
            set
            {
                _lblEFPath = value;
                FirePropertyChanged("lblEFPath");
            }
        }
        public string lblDeviceSelection
        {
            get
            {
                return _lblDeviceSelection;
            }
            set
            {
                _lblDeviceSelection = value;
                FirePropertyChanged("lblDeviceSelection");
            }
        }

        public string DeviceStringProperty
        {
            get
            {
                return _selectedDeviceStringProperty;
            }
            set
            {
                _selectedDeviceStringProperty = value;
                FirePropertyChanged("DeviceStringProperty");

            }
        }

        public bool EFEnabled
        {
            get
            {
                return _efEnabled;
            }
            set
            {
                _efEnabled = value;
                FirePropertyChanged("EFEnabled");
            }
        }

        public string lblEncryption
        {
            get
            {
                return _lblEncryption;
            }
            set
            {
                _lblEncryption = value;
                FirePropertyChanged("lblEncryption");
            }
        }
        public bool IsEncryptionEnabled
        {
            get
            {
                return _isEncryptionEnabled;
            }
            set
            {
                _isEncryptionEnabled = value;
                FirePropertyChanged("IsEncryptionEnabled");
            }
        }

        /// <summary>
        /// Each read of this property builds a new command object, and CanExecute is always true,
        /// so the button is never disabled by the command.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = (o) =>
                    {
                        LogWriter.Trace("Entering..");
                        try
                        {
                            // File.Exists already returns false for a null or empty path, so
                            // either order of these checks rejects a missing selection.
                            if (File.Exists(textBlockKey) && !String.IsNullOrEmpty(textBlockKey))
                            {
                                byte[] keyBytes;
                                using (FileStream fsKey = new FileStream(textBlockKey, FileMode.Open))
                                {
                                    using (MemoryStream mem = new MemoryStream())
                                    {
                                        // The buffer size passed to CopyTo is the file length, so
                                        // an empty key file makes CopyTo throw, and the general
                                        // catch below handles it.
                                        fsKey.CopyTo(mem, (int)fsKey.Length);
                                        keyBytes = mem.ToArray();
                                    }
                                }

                                // The RSA private key in .NET XML form is embedded in the code.
                                // The key file must be encrypted with the matching public key.
                                string privateKeyXMLString = "<RSA_PRIVATE_KEY_XML_PLACEHOLDER>";
                                var rsaProvider = new RSACryptoServiceProvider();
                                rsaProvider.FromXmlString(privateKeyXMLString);

                                // Passing false selects PKCS#1 v1.5 padding rather than OAEP. A
                                // key file encrypted any other way throws CryptographicException,
                                // which the second catch handles.
                                var decryptedData = rsaProvider.Decrypt(keyBytes, false);
                                // On .NET Framework, Encoding.Default is the system ANSI code
                                // page, so the password text depends on the code page of the
                                // machine that runs this.
                                var password = System.Text.Encoding.Default.GetString(decryptedData);

                                if (!string.IsNullOrEmpty(textBlockCustomFirmwareFile) && File.Exists(textBlockCustomFirmwareFile))
                                {
                                    // Does nothing when the folder already exists.
                                    Directory.CreateDirectory(customFirmwarePath);
                                    var DescriptionFilePath = Path.Combine(customFirmwarePath, customFirmwareDescriptionFileName);
                                    // Writes the plaintext description to
                                    // custom/CustomFirmware.json, overwriting any earlier copy.
                                    DecryptFile(password, textBlockCustomFirmwareFile, DescriptionFilePath);

                                    using (FileStream fs = new FileStream(DescriptionFilePath, FileMode.OpenOrCreate))
                                    {
                                        // Builds a separate model from the JSON; only the device
                                        // name and the firmware path are copied into the shared
                                        // instance below. Invalid JSON throws
                                        // SerializationException, which leads to the
                                        // CFWMalformedJson message.
                                        var customFirmwareModel = (CustomFirmwareModel)new DataContractJsonSerializer(typeof(CustomFirmwareModel)).ReadObject(fs);
                                        // Both the embedded firmware bytes and the original
                                        // firmware path are required. The path is needed only for
                                        // its extension.
                                        if ((customFirmwareModel.DFUFile != null) && (!String.IsNullOrEmpty(customFirmwareModel.FirmarePath)))
                                        {
                                            var deviceName = String.IsNullOrEmpty(customFirmwareModel.DeviceName) ? String.Empty : customFirmwareModel.DeviceName;
                                            var fileExtention = Path.GetExtension(customFirmwareModel.FirmarePath);
                                            // Example: DeviceName "A1" and FirmarePath
                                            // "fw/app.dfu" give "A1_CustomFirmware.dfu". A missing
                                            // name gives "_CustomFirmware.dfu".
                                            var firmwareFileName = deviceName + "_" + customFirmwareDFUName + fileExtention;
                                            var firmwarePath = Path.Combine(customFirmwarePath, firmwareFileName);
                                            // The device name comes from the decrypted JSON and
                                            // can contain path parts. For example, "..\x" gives
                                            // custom\..\x_CustomFirmware.dfu, which resolves
                                            // outside "custom" and is rejected here.
                                            if (!IsInsideFolder(customFirmwarePath, firmwarePath))
                                            {
                                                MessageBox.Show(Language.Instance.GetMessage(MessageType.MalformedJson),
                                                        Language.Instance.GetMessage(MessageType.Error), MessageBoxButton.OK, MessageBoxImage.Hand);
                                                LogWriter.Error("Custom firmware device name leads outside the custom firmware folder");
                                                return;
                                            }
                                            // Overwrites any firmware file extracted earlier for
                                            // the same device name.
                                            File.WriteAllBytes(firmwarePath, customFirmwareModel.DFUFile);
                                            CustomFirmwareModel.Instance.DeviceName = customFirmwareModel.DeviceName;
                                            // From here FirmarePath names the extracted copy
                                            // rather than the path stored in the JSON, which makes
                                            // CustomFirmwareModel.IsEnabled report true.
                                            CustomFirmwareModel.Instance.FirmarePath = firmwarePath;
                                        }
                                        else
                                        {
                                            MessageBox.Show(Language.Instance.GetMessage(MessageType.MalformedJson),
                                                    Language.Instance.GetMessage(MessageType.Error), MessageBoxButton.OK, MessageBoxImage.Hand);
                                            return;
                                        }

                                        // These are recorded only after the firmware has been
                                        // extracted, so the constructor can show them again the
                                        // next time the window opens.
                                        CustomFirmwareModel.Instance.CustomFirmwareFilePath = textBlockCustomFirmwareFile;
                                        CustomFirmwareModel.Instance.KeyPath = textBlockKey;
                                    }
                                    if (File.Exists(DescriptionFilePath))
                                    {
                                        // Removes the plaintext description once the model has
                                        // been applied.
                                        File.Delete(DescriptionFilePath);
                                    }
                                }
                                else
                                {
                                    MessageBox.Show(Language.Instance.GetMessage(MessageType.UnableToFindFirmwareFile),
                                        Language.Instance.GetMessage(MessageType.Error), MessageBoxButton.OK,
                                        MessageBoxImage.Exclamation);
                                    LogWriter.Error("Unable to find Custom firmware file");
                                    return;
                                }
                            }
                            else
                            {
                                MessageBox.Show(Language.Instance.GetMessage(MessageType.CFKeyFileMissing),
                                    Language.Instance.GetMessage(MessageType.Error), MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation);
                                LogWriter.Error("Unable to find Key file");
                                return;
                            }

                            // Reached only after every step above has succeeded; each failure
                            // branch returns before this point.
                            LogWriter.Info("USER ACTION: Save button clicked");
                            if(CloseEvent != null)
                            {
                                CloseEvent.Invoke();
                            }
                           
                        }
                        catch (SerializationException epSerializationException)
                        {
                            MessageBox.Show(Language.Instance.GetMessage(MessageType.CFWMalformedJson) + "\n",
                                        Language.Instance.GetMessage(MessageType.Error), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            LogWriter.Error(LogWriter.GetExceptionString(epSerializationException));
                        }
                        catch (CryptographicException epCryptoException)
                        {
                            MessageBox.Show(Language.Instance.GetMessage(MessageType.UnableToDecryptFile) + "\n",
                                        Language.Instance.GetMessage(MessageType.Error), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            LogWriter.Error(LogWriter.GetExceptionString(epCryptoException));
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(Language.Instance.GetMessage(MessageType.CouldNotSave) + "\n" + ex.ToString(),
                                   Language.Instance.GetMessage(MessageType.Error),
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Exclamation);
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                        }
                        LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Unlike Save, this closes without touching the shared model, and it only logs a warning
        /// when no handler is attached.
        /// </summary>
        public ICommand CloseCommand
        {
            get
            {
                return new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = (o) =>
                    {
                        LogWriter.Trace("Entering..");
                        try
                        {
                            LogWriter.Info("USER ACTION: Close button clicked");
                            if (CloseEvent != null)
                            {
                                CloseEvent.Invoke();
                            }
                            else
                            {
                                LogWriter.Warn("CloseEvent is null");
                            }

                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                        }
                        LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// A cancelled dialog returns false or null, which leaves the current path unchanged.
        /// </summary>
        public ICommand CustomFirmwareFileBrowseCommand
        {
            get
            {
                return new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = (o) =>
                    {
                        LogWriter.Trace("Entering..");
                        try
                        {
                            OpenFileDialog fileDialog = new OpenFileDialog();
                            bool? result = fileDialog.ShowDialog();
                            if (result == true)
                            {

                                string filename = fileDialog.FileName;
                                textBlockCustomFirmwareFile = filename;
                            }
                            LogWriter.Info("USER ACTION: Custom Firmware Browse Button clicked");
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                        }
                        LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Same pattern as the firmware browse command; the chosen file is later read by
        /// SaveCommand as the encrypted key.
        /// </summary>
        public ICommand KeyBrowseCommand
        {
            get
            {
                return new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = (o) =>
                    {
                        LogWriter.Trace("Entering..");
                        try
                        {
                            LogWriter.Info("USER ACTION: Erase Browse button clicked");
                            OpenFileDialog fileDialog = new OpenFileDialog();
                            bool? result = fileDialog.ShowDialog();
                            if (result == true)
                            {
                                string filename = fileDialog.FileName;
                                textBlockKey = filename;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                        }
                        LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        /// <summary>
        /// Same pattern again; it only updates textBlockEF.
        /// </summary>
        public ICommand EFBrowseCommand
        {
            get
            {
                return new DelegateCommandParameterized
                {
                    CanExecuteFunc = () => { return true; },
                    CommandAction = (o) =>
                    {
                        LogWriter.Trace("Entering..");
                        try
                        {
                            LogWriter.Info("USER ACTION: External Flash Browse button clicked");
                            OpenFileDialog fileDialog = new OpenFileDialog();
                            bool? result = fileDialog.ShowDialog();
                            if (result == true)
                            {
                                string filename = fileDialog.FileName;
                                textBlockEF = filename;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                        }
                        LogWriter.Trace("Exiting.");
                    }
                };
            }
        }

        #endregion

        #region private functions
        /// <summary>
        /// Both paths are made absolute against the current directory, and a separator is appended
        /// to the base path before the prefix test. Example: with base C:\app\custom,
        /// C:\app\custom\A_CustomFirmware.dfu passes, while C:\app\custom2\x.dfu fails because it
        /// lacks the separator after "custom". The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decrypts inputFile with Rijndael in its default mode and padding, and writes the
        /// plaintext to outputFile, replacing that file.
        /// </summary>
        private void DecryptFile(string password, string inputFile, string outputFile)
        {
            try
            {
                UnicodeEncoding UE = new UnicodeEncoding();
                // UnicodeEncoding is UTF-16, so the key is two bytes per password character. The
                // same array is passed as both key and IV, so its length must be one Rijndael
                // accepts, or CreateDecryptor throws CryptographicException.
                byte[] key = UE.GetBytes(password);
                using (FileStream fsIn = new FileStream(inputFile, FileMode.Open))
                {
                    RijndaelManaged RMDecrypt = new RijndaelManaged();
                    using (CryptoStream cs = new CryptoStream(fsIn, RMDecrypt.CreateDecryptor(key, key), CryptoStreamMode.Read))
                    {
                        using (FileStream fsOut = new FileStream(outputFile, FileMode.Create))
                        {
                            int data;
                            // ReadByte returns -1 at the end of the stream. Padding is checked
                            // when the last block is read, so a wrong password usually fails there
                            // with CryptographicException.
                            while ((data = cs.ReadByte()) != -1)
                            {
                                fsOut.WriteByte((byte)data);
                            }
                            fsOut.Close();
                            cs.Close();
                            fsIn.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion
    }
}
