using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DdsBase.Portable;
using Rallerix.SupportReg;
using Servers;
using Xunit;

namespace Tests
{
    /// <summary>DdsProvider's settings and DDS_Registration are process-wide: these tests run alone.</summary>
    [CollectionDefinition("Registration", DisableParallelization = true)]
    public class RegistrationCollection
    {
    }

    /// <summary>
    /// Rallerix.SupportReg through DDS_Registration, CustomerRegistration and DeviceRegistration
    /// as the registration screens call them, against the registration service stand-in.
    /// </summary>
    [Collection("Registration")]
    public class RegistrationTests : IDisposable
    {
        private const string Password = "Secret123";
        /// <summary>
        /// A single shared instance for the whole process, so its Customer and events carry over
        /// between tests unless they are replaced or removed.
        /// </summary>
        private static DDS_Registration Reg { get { return DDS_Registration.Instance; } }

        /// <summary>
        /// xUnit builds a new class instance per test, so every test registers a different speaker,
        /// e.g. "00:1A:2B:C3:4D:E5".
        /// </summary>
        private readonly string _mac = NewMac();
        private readonly RegistrationServer _server;
        private readonly EventHandler<DdsRegistrationEventArgs> _finished, _failed;
        /// <summary>
        /// The handlers read this field when an event fires, so they complete whichever Outcome
        /// call is current.
        /// </summary>
        private TaskCompletionSource<Tuple<bool, ResponseCode>> _outcome;

        static RegistrationTests()
        {
            // DDS_Registration saves under the user's application data (on Mono: XDG_CONFIG_HOME).
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Path.Combine(Path.GetTempPath(), "RegistrationTests-" + Guid.NewGuid().ToString("N")));
        }

        public RegistrationTests()
        {
            _server = new RegistrationServer(new Dictionary<string, string> { { Small(_mac), "SN-" + Small(_mac) } });
            _server.Start();
            DdsProvider.Initialize(new Dictionary<string, string> { { "DDSBase", _server.BaseAddress } },
                "EvviLio", new Version(1, 0, 0, 0), new Version(6, 1));

            // TrySetResult makes a second event for the same call a no-op instead of an exception.
            _finished = (sender, e) => _outcome.TrySetResult(Finished(e.code));
            _failed = (sender, e) => _outcome.TrySetResult(Failed(e.code));
            Reg.FinishedRegistrationEvent += _finished;
            Reg.FinishedForgottenPasswordEvent += _finished;
            CustomerRegistration.FinishedRegisterDeviceEvent += _finished;
            DeviceRegistration.FinishedUpdateDeviceEvent += _finished;
            Reg.FailedRegistrationEvent += _failed;
            CustomerRegistration.FailedRegisterDeviceEvent += _failed;
            DeviceRegistration.FailedUpdateDeviceEvent += _failed;
        }

        /// <summary>
        /// The events live on the singleton or are static, so the handlers must come off here.
        /// Otherwise every earlier test's handlers would keep firing during later tests.
        /// </summary>
        public void Dispose()
        {
            Reg.FinishedRegistrationEvent -= _finished;
            Reg.FinishedForgottenPasswordEvent -= _finished;
            CustomerRegistration.FinishedRegisterDeviceEvent -= _finished;
            DeviceRegistration.FinishedUpdateDeviceEvent -= _finished;
            Reg.FailedRegistrationEvent -= _failed;
            CustomerRegistration.FailedRegisterDeviceEvent -= _failed;
            DeviceRegistration.FailedUpdateDeviceEvent -= _failed;
            DdsProvider.Uninitialize();
            _server.Dispose();
        }

        [Fact]
        public async Task NewCustomerRegistersTheirSpeakerAndSignsInToGetItBack()
        {
            string email = await NewCustomer();
            // Registering the same email a second time is refused with DDS_EMAIL_ALREADY_EXISTS.
            Assert.Equal(Failed(ResponseCode.DDS_EMAIL_ALREADY_EXISTS), await Outcome(() => RegisterCustomer(email)));

            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.Customer.RegisterDevice(_mac, DateTime.Today)));
            // A wrong password reports SignInResponse_NoUserName, while an unknown email ("x"
            // prefixed) reports SignInResponse_EmailNotAvailable.
            Assert.Equal(Failed(ResponseCode.SignInResponse_NoUserName), await Outcome(() => Reg.SignIn(email, "Wrong123")));
            Assert.Equal(Failed(ResponseCode.SignInResponse_EmailNotAvailable), await Outcome(() => Reg.SignIn("x" + email, Password)));

            CustomerRegistration registered = Reg.Customer;
            // A successful sign-in replaces Customer with a new object, whose speaker list is
            // filled from the service.
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.SignIn(email, Password)));
            Assert.NotSame(registered, Reg.Customer);
            Assert.Equal(email, Reg.Customer.Email);
            DeviceRegistration speaker = Assert.Single(Reg.Customer.Speakers);
            Assert.Equal("SN-" + Small(_mac), speaker.SerialNo);
            Assert.True(Reg.Customer.IsDeviceRegistered(_mac));
        }

        [Fact]
        public async Task ARegisteredSpeakerIsReportedRegisteredOnEveryCheck()
        {
            await NewCustomer();
            string other = NewMac();
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.Customer.RegisterDevice(_mac, DateTime.Today)));

            // The check takes the short MAC form and is asked twice to show that a repeated check
            // gives the same answer.
            Assert.True(Reg.IsDeviceRegisteredSync(Small(_mac)));
            Assert.True(Reg.IsDeviceRegisteredSync(Small(_mac)));
            Assert.False(Reg.IsDeviceRegisteredSync(Small(other)));
        }

        [Fact]
        public async Task ASpeakerWithoutKnownSerialRegistersWithTheEnteredSerialAndTakesItsNewMacOnUpdate()
        {
            await NewCustomer();
            string unknown = NewMac(), moved = NewMac();
            Assert.Equal(Failed(ResponseCode.serialNumberNotFound), await Outcome(() => Reg.Customer.RegisterDevice(unknown, DateTime.Today)));
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.Customer.RegisterDevice(unknown, DateTime.Today, "SN-TYPED")));
            DeviceRegistration speaker = Assert.Single(Reg.Customer.Speakers);
            Assert.Equal("SN-TYPED", speaker.SerialNo);

            // UpdateMacAddress takes the short form, while Customer.IsDeviceRegistered below takes
            // the full colon form.
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => speaker.UpdateMacAddress(Small(moved))));
            Assert.True(Reg.Customer.IsDeviceRegistered(moved));
            Assert.True(Reg.IsDeviceRegisteredSync(Small(moved)));
        }

        [Fact]
        public async Task ForgotPasswordIsSentOnlyForAKnownEmail()
        {
            string email = await NewCustomer();
            Assert.Equal(Failed(ResponseCode.NON_EXISTING_EMAIL), await Outcome(() => Reg.ForgotPassword("x" + email)));
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.ForgotPassword(email)));
        }

        [Fact]
        public async Task WithTheServiceDownEveryCallCompletesWithTheCouldNotConnectCode()
        {
            string email = await NewCustomer();
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.Customer.RegisterDevice(_mac, DateTime.Today)));
            DeviceRegistration speaker = Reg.Customer.Speakers[0];
            _server.Dispose();

            Tuple<bool, ResponseCode> couldNotConnect = Failed(ResponseCode.NONE);
            Assert.Equal(couldNotConnect, await Outcome(() => RegisterCustomer("x" + email)));
            Assert.Equal(couldNotConnect, await Outcome(() => Reg.SignIn(email, Password)));
            Assert.Equal(couldNotConnect, await Outcome(() => Reg.ForgotPassword(email)));
            Assert.Equal(couldNotConnect, await Outcome(() => Reg.Customer.RegisterDevice(NewMac(), DateTime.Today)));
            Assert.Equal(couldNotConnect, await Outcome(() => speaker.UpdateMacAddress(Small(NewMac()))));
            // The synchronous check answers false rather than raising when it cannot connect.
            Assert.False(Reg.IsDeviceRegisteredSync(Small(_mac)));
            // These two asserts pin that the three names share one enum value, so a failed
            // connection compares equal to NONE.
            Assert.Equal(ResponseCode.NoError, ResponseCode.SignInResponse_FailedConnection);
            Assert.Equal(ResponseCode.NONE, ResponseCode.NoError);
        }

        [Fact]
        public async Task TheSignedInCustomerIsSavedAndReadBack()
        {
            string email = await NewCustomer();
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => Reg.Customer.RegisterDevice(_mac, DateTime.Today)));
            CustomerRegistration saved = Reg.Customer;
            // Saving runs in the background. The loop re-reads the saved file up to 100 times at
            // 100 ms apart, about 10 s, and stops once Customer is a different object, meaning it
            // was read back.
            Reg.BeginSynchronizing();

            try
            {
                for (int i = 0; i < 100 && ReferenceEquals(saved, Reg.Customer); i++)
                {
                    await Task.Delay(100);
                    Reg.BeginDeserialize();
                }
            }
            finally
            {
                // Removes the folder the static constructor chose, including whatever was saved
                // there.
                string temp = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (Directory.Exists(temp))
                    Directory.Delete(temp, true);
            }

            Assert.NotSame(saved, Reg.Customer);
            Assert.Equal(email, Reg.Customer.Email);
            Assert.Equal(Password, Reg.Customer.Password);
            Assert.True(Reg.Customer.IsDeviceRegistered(_mac));
        }

        private async Task<string> NewCustomer()
        {
            // A new GUID-based address per call, so an already-exists result only comes from a
            // deliberate repeat.
            string email = Guid.NewGuid().ToString("N") + "@mail.example";
            Assert.Equal(Finished(ResponseCode.Success), await Outcome(() => RegisterCustomer(email)));
            Assert.Equal(email, Reg.Customer.Email);
            return email;
        }

        private static void RegisterCustomer(string email)
        {
            Reg.RegisterCustomer(email, Password, "Ann", "Smith", "GB", false);
        }

        /// <summary>
        /// The source is created before the call so an event raised synchronously inside call()
        /// still lands on it. If 30 s pass without an event, the Same assert fails.
        /// </summary>
        private async Task<Tuple<bool, ResponseCode>> Outcome(Action call)
        {
            _outcome = new TaskCompletionSource<Tuple<bool, ResponseCode>>();
            call();
            Assert.Same(_outcome.Task, await Task.WhenAny(_outcome.Task, Task.Delay(30000)));
            return _outcome.Task.Result;
        }

        private static Tuple<bool, ResponseCode> Finished(ResponseCode code)
        {
            return Tuple.Create(true, code);
        }

        private static Tuple<bool, ResponseCode> Failed(ResponseCode code)
        {
            return Tuple.Create(false, code);
        }

        private static string NewMac()
        {
            // Only the first six hex digits of the GUID are used, giving the last three MAC bytes.
            string hex = Guid.NewGuid().ToString("N").ToUpperInvariant();
            return string.Format("00:1A:2B:{0}:{1}:{2}", hex.Substring(0, 2), hex.Substring(2, 2), hex.Substring(4, 2));
        }

        private static string Small(string mac)
        {
            // Drops the colons and the first six hex digits, e.g. "00:1A:2B:C3:4D:E5" becomes
            // "001A2BC34DE5" and then "C34DE5".
            return mac.Replace(":", "").Substring(6);
        }
    }
}
