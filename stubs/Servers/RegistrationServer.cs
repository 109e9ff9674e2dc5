// Stand-in for the maker's registration service that Rallerix.SupportReg talks to. It keeps
// customers and their devices in memory and answers from them. Each call is a POST of a JSON
// request to /registration/<call>.php (registerCustomer, registerDevice, updateDevice, signIn,
// forgotPassword, isDeviceRegistered) and is answered with {"action": <call>, "response":
// {"Code": <ResponseCode name>, ...}}. It is given the factory's serial numbers per short MAC
// address (the last six hex digits); a device registered without a serial gets its serial from
// them, or the answer serialNumberNotFound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Servers
{
    public class RegistrationServer : HttpServer
    {
        private readonly IDictionary<string, string> _factorySerials;
        private readonly List<Customer> _customers = new List<Customer>();
        private int _lastId;

        public RegistrationServer(IDictionary<string, string> factorySerials = null)
        {
            _factorySerials = factorySerials ?? new Dictionary<string, string>();
        }

        protected override void Handle(HttpListenerContext context)
        {
            string action = Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath);
            Request request;
            using (var body = new MemoryStream(Encoding.UTF8.GetBytes(ReadBody(context.Request))))
                request = (Request)new DataContractJsonSerializer(typeof(Request)).ReadObject(body);

            Response response;
            lock (_customers)
            {
                switch (action)
                {
                    case "registerCustomer": response = RegisterCustomer(request); break;
                    case "registerDevice": response = RegisterDevice(request); break;
                    case "updateDevice": response = UpdateDevice(request); break;
                    case "signIn": response = SignIn(request); break;
                    case "forgotPassword": response = ForgotPassword(request); break;
                    case "isDeviceRegistered": response = IsDeviceRegistered(request); break;
                    default: Reply(context, 404, "text/plain", "no such call: " + action); return;
                }
            }

            using (var json = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Message)).WriteObject(json, new Message { action = action, response = response });
                Reply(context, 200, "application/json; charset=utf-8", json.ToArray());
            }
        }

        private Response RegisterCustomer(Request request)
        {
            if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password) ||
                string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Surname) || request.Country == null)
                return Code("DDS_AUTH_INVALID_REGISTRATION_EMAIL_NAME_OR_PASSWORD_PROVIDED");
            if (Find(request.Email) != null)
                return Code("DDS_EMAIL_ALREADY_EXISTS");

            var customer = new Customer { UserID = NextId(), Email = request.Email, Password = request.Password };
            _customers.Add(customer);
            return new Response { Code = "Success", UserID = customer.UserID };
        }

        private Response RegisterDevice(Request request)
        {
            Customer customer = Authorised(request.Email, request.Password);
            if (customer == null)
                return Code("DDS_AUTH_INVALID_REGISTRATION_EMAIL_NAME_OR_PASSWORD_PROVIDED");

            string serial = request.SerialNo;
            if (string.IsNullOrEmpty(serial) && !_factorySerials.TryGetValue(request.Device ?? "", out serial))
                return Code("serialNumberNotFound");

            var device = new Device { DeviceID = NextId(), DeviceMacAddress = request.Device, DeviceSerial = serial };
            customer.Devices.Add(device);
            return new Response { Code = "Success", DeviceID = device.DeviceID, SerialNo = serial };
        }

        private Response UpdateDevice(Request request)
        {
            Customer customer = Authorised(request.Email, request.Password);
            if (customer == null)
                return Code("DDS_AUTH_INVALID_REGISTRATION_EMAIL_NAME_OR_PASSWORD_PROVIDED");

            Device device = customer.Devices.FirstOrDefault(d => d.DeviceID == request.DeviceID);
            if (device == null)
                return Code("serialNumberNotFound");

            device.DeviceMacAddress = request.MacAddress;
            return new Response { Code = "Success", DeviceID = device.DeviceID };
        }

        private Response SignIn(Request request)
        {
            Customer customer = Find(request.email);
            if (customer == null)
                return Code("SignInResponse_EmailNotAvailable");
            if (customer.Password != request.password)
                return Code("SignInResponse_NoUserName");

            return new Response { Code = "Success", ClientID = customer.UserID, Device = customer.Devices.ToArray() };
        }

        private Response ForgotPassword(Request request)
        {
            Customer customer = Find(request.Email);
            if (customer == null)
                return Code("NON_EXISTING_EMAIL");

            Console.WriteLine("registration: password reminder for {0}", customer.Email);
            return Code("Success");
        }

        private Response IsDeviceRegistered(Request request)
        {
            var registered = new HashSet<string>(_customers.SelectMany(c => c.Devices).Select(d => d.DeviceMacAddress),
                StringComparer.OrdinalIgnoreCase);
            string[] asked = request.MacAddresses ?? new string[0];
            return new Response
            {
                Code = "Success",
                Registered = asked.Where(registered.Contains).ToArray(),
                NotRegistered = asked.Where(mac => !registered.Contains(mac)).ToArray()
            };
        }

        private Customer Find(string email)
        {
            return _customers.FirstOrDefault(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        private Customer Authorised(string email, string password)
        {
            Customer customer = Find(email);
            return customer != null && customer.Password == password ? customer : null;
        }

        private string NextId()
        {
            return (++_lastId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static Response Code(string code)
        {
            return new Response { Code = code };
        }

        private class Customer
        {
            public string UserID, Email, Password;
            public readonly List<Device> Devices = new List<Device>();
        }

        /// <summary>Every member any call sends; each call reads its own. Filled by the JSON reader.</summary>
#pragma warning disable 0649
        [DataContract]
        private class Request
        {
            [DataMember] public string Email, Password, Name, Surname, Country, Device, SerialNo, DeviceID, MacAddress;
            [DataMember] public string email, password;
            [DataMember] public string[] MacAddresses;
        }
#pragma warning restore 0649

        [DataContract]
        private class Message
        {
            [DataMember] public string action;
            [DataMember] public Response response;
        }

        [DataContract]
        private class Response
        {
            [DataMember] public string Code;
            [DataMember(EmitDefaultValue = false)] public string UserID, ClientID, DeviceID, SerialNo;
            [DataMember(EmitDefaultValue = false)] public Device[] Device;
            [DataMember(EmitDefaultValue = false)] public string[] Registered, NotRegistered;
        }

        [DataContract]
        private class Device
        {
            [DataMember] public string DeviceID, DeviceMacAddress, DeviceSerial;
        }
    }
}
