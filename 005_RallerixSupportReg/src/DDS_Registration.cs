/*
 * Holds the process-wide registration state: the current customer, the shared RegistrationClient
 * and per-address caches of device lookups. The static constructor creates the instance and loads
 * any saved customer from a file under the user's application-data folder; BeginSynchronizing
 * writes it back on a pool thread. Sign-in, customer registration, password reset and device
 * lookups each subscribe a completion handler and start an async call. On completion the handler
 * unsubscribes and routes the outcome through OnFinishedRegistrationEvent or
 * OnFailedRegistrationEvent. A successful sign-in or registration replaces Customer and raises
 * PropertyChanged, which CustomerRegistration also uses for its own changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.Serialization;
using System.Reflection;
using Logger.Core;
using System.ComponentModel;
using System.Globalization;
using Rallerix.SupportReg.Interaction;
namespace Rallerix.SupportReg
{
    [Serializable]
    public sealed class DDS_Registration : ISerializable, INotifyPropertyChanged
    {
        #region Singleton stuff and constructors
        private const string SerializationFile = "Data.srl";

        /// <summary>
        /// Built from the per-user application-data folder plus a fixed subfolder; Synchronize
        /// creates the folder if it is missing.
        /// </summary>
        private static readonly string SerializationDirectory = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Ixtemex & Norbetix");

        private static readonly string SerializationCombined =
            string.Format(CultureInfo.InvariantCulture, "{0}\\{1}", SerializationDirectory, SerializationFile);

        private static readonly DDS_Registration _instance;
        
        /// <summary>
        /// Runs once, before Instance is first used. Deserialize is called directly rather than on
        /// a thread, so a saved customer is loaded before any caller can read Customer. Deserialize
        /// can already use Instance because _instance is assigned first.
        /// </summary>
        static DDS_Registration()
        {
            _instance = new DDS_Registration();
            _instance.Deserialize(null);
        }

        private DDS_Registration()
        {
            
        }

        /// <summary>
        /// Constructor for a custom object during serialization
        /// </summary>
        private DDS_Registration(SerializationInfo info, StreamingContext ctxt)
        {
            // Only Customer is restored. Deserialize copies that customer onto the singleton, and
            // this temporary object is then discarded.
            Customer = (CustomerRegistration)info.GetValue("Customer", typeof(CustomerRegistration));
        }

        /// <summary>
        /// Sets the custom data to be serialized to file
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the customer is saved; the client, the event subscribers and the lookup caches
            // start fresh with each new instance.
            info.AddValue("Customer", Customer);
        }

        public CustomerRegistration Customer
        {
            get;
            private set;
        }

        public static DDS_Registration Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Events and Responses

        /// <summary>
        /// Raised after either a successful sign-in or a successful customer registration; the
        /// event arguments carry only the code, so subscribers cannot tell the two apart.
        /// </summary>
        public EventHandler<DdsRegistrationEventArgs> FinishedRegistrationEvent;
        public EventHandler<DdsRegistrationEventArgs> FinishedForgottenPasswordEvent;

        public EventHandler<IsDeviceRegisteredEventArgs> FinishedIsDeviceRegisteredEvent;

        public EventHandler<DdsRegistrationEventArgs> FailedRegistrationEvent;

        #endregion

        /// <summary>
        /// One client shared by the singleton, the customer and every device, because Deserialize
        /// and the success handlers pass this same reference down. All completion handlers
        /// subscribe to its events.
        /// </summary>
        internal RegistrationClient RegistrationCall = new RegistrationClient(RegistrationClientImpId.Real);

        #region Synchronization

        public void BeginSynchronizing()
        {
            _log.Info("DDS_Registration::BeginSynchronizing:: Creating serialize thread");
            // Returns at once and the file is written later on a thread-pool thread, so callers
            // get no completion signal beyond the log.
            ThreadPool.QueueUserWorkItem(Synchronize, null);
        }

        private void Synchronize(object state)
        {
            Serializer serialize = new Serializer();

            if(!Directory.Exists(SerializationDirectory))
            {
                Directory.CreateDirectory(SerializationDirectory);
            }
            
            serialize.Serialize(SerializationCombined, DDS_Registration.Instance);

            _log.Info("DDS_Registration::Synchronize:: Serializing completed");
        }

        public void BeginDeserialize()
        {
            _log.Info("DDS_Registration::BeginSynchronizing:: Creating deserialize thread");
            ThreadPool.QueueUserWorkItem(Deserialize, null);
        }
        
        /// <summary>
        /// The state argument is ignored, which lets this method serve both as a thread-pool
        /// callback and as a direct call from the static constructor.
        /// </summary>
        private void Deserialize(object state)
        {
            Serializer serialize = new Serializer();
            bool seried = false;

            try
            {
                object readDeserialized = serialize.Deserialize(SerializationCombined);
                // A null result from the deserializer passes through ChangeType as null and
                // reaches the else branch. A result of any other type throws and is caught below,
                // which leaves Customer unchanged.
                DDS_Registration deserialized = (DDS_Registration)Convert.ChangeType(readDeserialized, typeof(DDS_Registration));
                if (deserialized != null)
                {
                    Instance.Customer = deserialized.Customer;
                    seried = true;
                    _log.Info("DDS_Registration::DeserializeInstance:: Deserialization successful");
                }
                else
                {
                    seried = false;
                    _log.Info("DDS_Registration::DeserializeInstance:: Deserialization data not found");
                }
            }
            catch
            {

            }
            finally
            {
                // Runs even after an exception, but rewires only when a customer was actually
                // loaded. Serialization stores neither the client nor the links from devices back
                // to their customer, so each loaded device gets Customer and RegistrationCall
                // here; UpdateMacAddress and RegisterDevice need both.
                if(seried && Instance.Customer != null)
                {
                    Instance.Customer.RegistrationCall = Instance.RegistrationCall;
                    foreach(DeviceRegistration spk in Instance.Customer.Speakers)
                    {
                        spk.Customer = Instance.Customer;
                        spk.RegistrationCall = Instance.RegistrationCall;
                    }
                }
                
                _log.Info("DDS_Registration::DeserializeInstance:: Deserialization completed");
            }
        }
        #endregion
        
        #region Public methods

        public void ForgotPassword(String email)
        {
            // Locale uses underscores, so "en-US" becomes "en_US"; the other requests send the
            // culture name unchanged.
            ForgotPasswordRequest forgotPassword = new ForgotPasswordRequest
            {
                Email = email,
                Locale = Thread.CurrentThread.CurrentUICulture.Name.Replace("-", "_")
            };

            RegistrationCall.ForgotPasswordCompleted += Reg_ForgotPasswordCompleted;
            RegistrationCall.ForgotPasswordAsync(forgotPassword);
        }

        private void Reg_ForgotPasswordCompleted(object sender, ForgotPasswordAsyncCompletedEventArgs e)
        {
            RegistrationCall.ForgotPasswordCompleted -= Reg_ForgotPasswordCompleted;
            if (e.ForgotPasswordResponse.Code == ResponseCode.Success)
            {
                // Passes the event arguments as the sender so that OnFinishedRegistrationEvent can
                // pick the forgotten-password event by their type.
                OnFinishedRegistrationEvent(e, e.ForgotPasswordResponse.Code);
            }
            else
            {
                OnFailedRegistrationEvent(e.ForgotPasswordResponse.Code);
            }
        }

        public void SignIn(String email, String password)
        {
            SignInRequest signInRequest = new SignInRequest
            {
                email = email,
                password = password
            };

            RegistrationCall.SignInCompleted += Reg_SignInCompleted;
            RegistrationCall.SignInAsync(signInRequest);
        }

        private void Reg_SignInCompleted(object sender, SignInAsyncCompletedEventArgs e)
        {
            RegistrationCall.SignInCompleted -= Reg_SignInCompleted;
            if (e.SignInResponse.Code == ResponseCode.Success)
            {
                SignInRequest request = (SignInRequest)e.UserState;

                // Replaces any previous customer outright, dropping its device list. The new
                // customer starts with an empty Speakers list that the loop below fills from the
                // server's device records.
                Customer = new CustomerRegistration
                {
                    Email = request.email,
                    Password = request.password,
                    UserID = e.SignInResponse.ClientID,
                    RegistrationCall = DDS_Registration.Instance.RegistrationCall
                };

                foreach (Devices item in e.SignInResponse.Device)
                {
                    // MacAddress is taken exactly as the server sends it, without the trimming
                    // RegisterDevice applies. IsDeviceRegistered therefore matches these devices
                    // only if the server already sends the trimmed form.
                    DeviceRegistration device = new DeviceRegistration
                    {
                        Customer = Customer,
                        DeviceID = item.DeviceID,
                        MacAddress = item.DeviceMacAddress,
                        SerialNo = item.DeviceSerial,
                        RegistrationCall = this.RegistrationCall
                    };

                    Customer.Speakers.Add(device);
                    _log.InfoFormat("DDS_Registration::Reg_RegisterCustomerCompleted:: DID {0}", device.DeviceID);
                }

                // Raised before the finished event, so bound views already see the new customer
                // when subscribers react.
                NotifyPropertyChanged("Customer");
                _log.InfoFormat("DDS_Registration::Reg_RegisterCustomerCompleted:: UID {0}", Customer.UserID);

                OnFinishedRegistrationEvent(e, e.SignInResponse.Code);
            }
            else
            {
                OnFailedRegistrationEvent(e.SignInResponse.Code);
            }
        }

        public void RegisterCustomer(string email, string password, string firstName, string lastName, string country, bool optIn)
        {
            RegisterCustomerRequest registryRequest = new RegisterCustomerRequest
            {
                Email = email,
                Password = password,
                Name = firstName,
                Surname = lastName,
                Country = country,
                Locale = Thread.CurrentThread.CurrentUICulture.Name,
                Marketing = optIn
            };

            RegistrationCall.RegisterCustomerCompleted += Reg_RegisterCustomerCompleted;
            RegistrationCall.RegisterCustomerAsync(registryRequest);
        }

        private void Reg_RegisterCustomerCompleted(object sender, RegisterCustomerAsyncCompletedEventArgs e)
        {
            RegistrationCall.RegisterCustomerCompleted -= Reg_RegisterCustomerCompleted;
            if (e.RegisterCustomerResponse.Code == ResponseCode.Success)
            {
                RegisterCustomerRequest request = (RegisterCustomerRequest)e.UserState;
                
                // A newly registered customer has no devices yet; Speakers starts empty from the
                // internal constructor.
                Customer = new CustomerRegistration
                {
                    Email = request.Email,
                    Password = request.Password,
                    UserID = e.RegisterCustomerResponse.UserID,
                    RegistrationCall = DDS_Registration.Instance.RegistrationCall
                };

                NotifyPropertyChanged("Customer");
                _log.InfoFormat("DDS_Registration::Reg_RegisterCustomerCompleted:: UID {0}", Customer.UserID);
                OnFinishedRegistrationEvent(e, e.RegisterCustomerResponse.Code);
            }
            else
            {
                OnFailedRegistrationEvent(e.RegisterCustomerResponse.Code);
            }
        }

        /// <summary>
        /// A blocking check against the server, limited to one request per address per hour. Within
        /// the hour the cached result is returned. If the time was recorded by
        /// IsDeviceRegisteredAsync, no result is stored, so TryGetValue leaves contains false.
        /// </summary>
        public bool IsDeviceRegisteredSync(string macAddress)
        {
            bool contains;
            if (!PerformDictionaryCheck(macAddress))
            {
                _previousRegistrationResults.TryGetValue(macAddress, out contains);
                return contains;
            }

            IsDeviceRegisteredRequest request = new IsDeviceRegisteredRequest
            {
                MacAddresses = new[] { macAddress }
            };

            IsDeviceRegisteredEventArgs response = RegistrationCall.IsDeviceRegistered(request);
            contains = false;
            if (response != null &&
                response.Registered != null &&
                response.Registered.Length > 0)
            {
                // Substring match, not equality: a returned entry counts if it contains the
                // queried address anywhere, so "AA:BB" matches an entry "00:AA:BB:CC".
                string found = Array.Find(response.Registered, s => s.Contains(macAddress));
                contains = !string.IsNullOrEmpty(found);
            }

            // Cached even when the answer is false or the response was null, so a failed lookup is
            // also reused for the next hour.
            _previousRegistrationResults[macAddress] = contains;
            return contains;
        }

        /// <summary>
        /// Returns false without sending anything when the address was checked within the last
        /// hour, and true when a request was started. The answer itself arrives only through
        /// FinishedIsDeviceRegisteredEvent or FailedRegistrationEvent.
        /// </summary>
        public bool IsDeviceRegisteredAsync(string macAddress)
        {
            if (!PerformDictionaryCheck(macAddress))
            {
                return false;
            }

            IsDeviceRegisteredRequest request = new IsDeviceRegisteredRequest
                {
                    MacAddresses = new[]{macAddress}
                };

            RegistrationCall.IsDeviceRegisteredCompleted += Reg_IsDeviceRegisteredCompleted;
            RegistrationCall.IsDeviceRegisteredAsync(request);
            return true;
        }

        private void Reg_IsDeviceRegisteredCompleted(object sender, IsDeviceRegisteredAsyncCompletedEventArgs e)
        {
            RegistrationCall.IsDeviceRegisteredCompleted -= Reg_IsDeviceRegisteredCompleted;
            if (e.IsDeviceRegisteredResponse.Code == ResponseCode.Success)
            {
                OnFinishedRegistrationEvent(e, e.IsDeviceRegisteredResponse.Code);
            }
            else
            {
                OnFailedRegistrationEvent(e.IsDeviceRegisteredResponse.Code);
            }
        }

        /// <summary>
        /// Returns true and records the current time when the address was never checked or was
        /// checked an hour or more ago; otherwise it returns false and keeps the old time. Example:
        /// a first check at 10:00 returns true, a call at 10:30 returns false, and a call at 11:05
        /// replaces the entry and returns true.
        /// </summary>
        private bool PerformDictionaryCheck(string macAddress)
        {
            if (_previousRegistrationChecks.ContainsKey(macAddress))
            {
                DateTime check;
                _previousRegistrationChecks.TryGetValue(macAddress, out check);

                if ((DateTime.Now - check) < TimeSpan.FromHours(1))
                {
                    return false;
                }

                _previousRegistrationChecks.Remove(macAddress);
            }

            _previousRegistrationChecks.Add(macAddress, DateTime.Now);

            return true;
        }

        /// <summary>
        /// Looks only at the locally known device list and does not contact the server; with no
        /// customer signed in it returns false.
        /// </summary>
        public bool IsDeviceRegistered(string deviceMac)
        {
            bool isRegistered = false;
            if (Customer != null)
            {
                isRegistered = Customer.IsDeviceRegistered(deviceMac);
            }

            return isRegistered;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The sender parameter carries the completed event arguments, not the client, and the
        /// branch is chosen by their runtime type. Sign-in and customer registration both raise
        /// FinishedRegistrationEvent. The first three branches compare exact types, so subclasses
        /// of those types fall through to the error log, while the last branch uses "is" and also
        /// accepts subclasses.
        /// </summary>
        private void OnFinishedRegistrationEvent(object sender, ResponseCode code)
        {
            if (sender.GetType() == typeof(ForgotPasswordAsyncCompletedEventArgs))
            {
                _log.Debug("CustomerRegistration::OnFinishedRegistrationEvent:: Forgotten Password success");
                if (FinishedForgottenPasswordEvent != null)
                {
                    FinishedForgottenPasswordEvent(this, new DdsRegistrationEventArgs(code));
                }
            }
            else if (sender.GetType() == typeof(SignInAsyncCompletedEventArgs))
            {
                _log.Debug("CustomerRegistration::OnFinishedRegistrationEvent:: Sign in success");
                if (FinishedRegistrationEvent != null)
                {
                    FinishedRegistrationEvent(this, new DdsRegistrationEventArgs(code));
                }
            }
            else if (sender.GetType() == typeof(RegisterCustomerAsyncCompletedEventArgs))
            {
                _log.Debug("CustomerRegistration::OnFinishedRegistrationEvent:: Register customer success");
                if (FinishedRegistrationEvent != null)
                {
                    FinishedRegistrationEvent(this, new DdsRegistrationEventArgs(code));
                }
            }
            else if (sender is IsDeviceRegisteredAsyncCompletedEventArgs)
            {
                _log.Debug("CustomerRegistration::OnFinishedRegistrationEvent:: IsDeviceRegistered success");
                if (FinishedIsDeviceRegisteredEvent != null)
                {
                    IsDeviceRegisteredAsyncCompletedEventArgs args = sender as IsDeviceRegisteredAsyncCompletedEventArgs;
                    FinishedIsDeviceRegisteredEvent(this, new IsDeviceRegisteredEventArgs(code, args.IsDeviceRegisteredResponse));
                }
            }else
            {
                _log.Error("DDS_Registration::OnFinishedRegistrationEvent:: An error has occured, typeof UNDEFINED");   
            }
        }

        /// <summary>
        /// Shared by every operation, so subscribers to FailedRegistrationEvent learn only the
        /// response code and not which call failed.
        /// </summary>
        private void OnFailedRegistrationEvent(ResponseCode code)
        {
            _log.ErrorFormat("DDS_Registration::OnFailedRegistrationEvent:: Event failed: Response code - {0}", code);
            if (FailedRegistrationEvent != null)
            {
                FailedRegistrationEvent(this, new DdsRegistrationEventArgs(code));
            }
        }

        #endregion

        /// <summary>
        /// Internal so that CustomerRegistration can report changes to its own properties through
        /// the singleton, where views subscribe.
        /// </summary>
        internal void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Time of the last server check for each address; PerformDictionaryCheck uses it for the
        /// one-hour limit.
        /// </summary>
        private readonly Dictionary<string, DateTime> _previousRegistrationChecks = new Dictionary<string, DateTime>();
        /// <summary>
        /// Last result from IsDeviceRegisteredSync for each address; entries are only overwritten,
        /// never removed.
        /// </summary>
        private readonly Dictionary<string, bool> _previousRegistrationResults = new Dictionary<string, bool>();
    }
}
