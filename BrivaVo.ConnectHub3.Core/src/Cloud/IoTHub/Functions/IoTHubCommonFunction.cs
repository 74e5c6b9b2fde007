/*
 * Base of the direct-method handlers. It keeps the initializer and the parts the handlers share:
 * reading the request JSON and its machine ID, building a {"result": code, ...} reply wrapped in a
 * method response with status 200, forwarding a request to a printer model and waiting for its
 * callback, reading printer parameters by path, and sending a Put through the D2C invoker.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;
using ConnectHub3.CommonModel;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
    public abstract class IoTHubCommonFunction
    {
        /// <summary>
        /// The "result" codes of the handlers built on Reply. -2 to 0 mean the same as in
        /// GetSettings (NOT_SUPPORT_SETTING there is FAILED here).
        /// </summary>
        public enum FUNCTION_RESULT
        {
            TOO_LARGE = -5,
            TIMEOUT = -4,
            NO_PRINTER = -2,
            FAILED = -1,
            SUCCEED = 0
        };

        /// <summary>
        /// How long a forwarded request waits for the model's callback. The hub gives up on a
        /// direct method after 30 seconds by default, so the reply is sent before that.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(25);

        // NOTE: 128KBを超えると送信できないため、120000バイトまでに収める
        protected const int LimitBytes = 120000;

        protected IIoTHubDevicesInitializer _initializer;

        protected IoTHubCommonFunction(IIoTHubDevicesInitializer initializer)
        {
            _initializer = initializer;
        }

        protected MethodResponse C2dResponse(string json)
        {
            return new MethodResponse(Encoding.UTF8.GetBytes(json), 200);
        }

        /// <summary>
        /// Builds {"result": code, key: value, ...}. A reply over the byte limit is replaced by
        /// {"result": TOO_LARGE}.
        /// </summary>
        protected MethodResponse Reply(FUNCTION_RESULT result, params (string Key, object? Value)[] fields)
        {
            JObject reply = new JObject { ["result"] = (int)result };
            foreach (var (key, value) in fields)
                reply[key] = ToToken(value);

            string json = reply.ToString(Formatting.None);
            if (Encoding.UTF8.GetByteCount(json) > LimitBytes)
                json = new JObject { ["result"] = (int)FUNCTION_RESULT.TOO_LARGE }.ToString(Formatting.None);
            return C2dResponse(json);
        }

        /// <summary>
        /// The request body as a JSON object; null when it is missing or not an object.
        /// </summary>
        protected static JObject? ReadRequest(MethodRequest methodRequest)
        {
            return JsonParser.FromObject<JObject>(methodRequest.DataAsJson);
        }

        protected static string? ReadMachineId(JObject? request)
        {
            return JsonParser.ToObject<string>(request?["machineid"]);
        }

        /// <summary>
        /// The model named by the request's "machineid"; null when the ID is missing or unknown.
        /// </summary>
        protected PrinterModel? ReadPrinter(JObject? request)
        {
            string? machineid = ReadMachineId(request);
            return string.IsNullOrEmpty(machineid) ? null : _initializer.GetPrinterModel(machineid);
        }

        /// <summary>
        /// Hands the request to the printer model's Request function in the envelope EventScheduler
        /// uses for Initialize and Sync: {"key": COMMAND, "value": {"type": type, "argument": body}}.
        /// It waits for the callback and replies {"result": SUCCEED or FAILED, "response": the
        /// model's JSON}. A model that refuses the request gives FAILED, no callback in time TIMEOUT.
        /// </summary>
        protected async Task<MethodResponse> ForwardToPrinter(MethodRequest methodRequest, string type)
        {
            JObject? request = ReadRequest(methodRequest);
            if (null == ReadPrinter(request))
                return Reply(FUNCTION_RESULT.NO_PRINTER);

            JObject? command = JsonParser.FromObject<JObject>(new RequestJsonModel
            {
                Key = RequestJsonModel.REQUEST_KEYS.COMMAND,
                Value = new JObject { { "type", type }, { "argument", request } },
            });
            var answer = new TaskCompletionSource<(bool Succeeded, JObject? Response)>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var requestFunction = _initializer.GetPrinterModelRequestFunction(ReadMachineId(request)!);
                if (null == command || null == requestFunction || !requestFunction(command, (ok, response) => answer.TrySetResult((ok, response))))
                    return Reply(FUNCTION_RESULT.FAILED);

                var (succeeded, reply) = await answer.Task.WaitAsync(RequestTimeout);
                return Reply(succeeded ? FUNCTION_RESULT.SUCCEED : FUNCTION_RESULT.FAILED, ("response", reply));
            }
            catch (TimeoutException)
            {
                return Reply(FUNCTION_RESULT.TIMEOUT);
            }
            catch (Exception ex)
            {
                Log.logger.Error($"{type} failed: {ex.Message}");
                return Reply(FUNCTION_RESULT.FAILED);
            }
        }

        /// <summary>
        /// Reads each comma-separated path once. As in GetSettings, "x/y/z" reads parameter x and
        /// descends into the JObject keys y and z; a path that cannot be resolved gives null.
        /// </summary>
        protected static JObject ReadParameters(PrinterParameter param, string? paths)
        {
            JObject values = new JObject();
            foreach (string path in (paths ?? string.Empty).Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).Distinct())
            {
                string[] tokens = path.Split('/');
                object? value = param.GetParameter(tokens[0]);
                foreach (string token in tokens.Skip(1))
                    value = (value as JObject)?[token];
                values[path] = ToToken(value);
            }
            return values;
        }

        /// <summary>
        /// Reads the parameter paths in the request's "parameter" of the printer named by
        /// "machineid" and uploads them by a D2C Put to printers/machines/{machineid}/{name},
        /// param {"machineid", "values"} plus "pcid" when given. Reply {"result": code}: no
        /// printer gives NO_PRINTER; no paths, or a failed upload, gives FAILED.
        /// </summary>
        protected async Task<MethodResponse> UploadParameters(MethodRequest methodRequest, string name, string? pcid = null)
        {
            JObject? request = ReadRequest(methodRequest);
            PrinterModel? printer = ReadPrinter(request);
            if (null == printer)
                return Reply(FUNCTION_RESULT.NO_PRINTER);

            JObject values = ReadParameters(printer.Parameter, JsonParser.ToObject<string>(request?["parameter"]));
            if (!values.HasValues)
                return Reply(FUNCTION_RESULT.FAILED);

            JObject upload = new JObject { { "machineid", printer.MachineID }, { "values", values } };
            if (null != pcid)
                upload["pcid"] = pcid;
            bool ok = await D2CPut("printers/machines/" + printer.MachineID + "/" + name, upload);
            return Reply(ok ? FUNCTION_RESULT.SUCCEED : FUNCTION_RESULT.FAILED);
        }

        /// <summary>
        /// Sends {"endpoint", "method": "Put", "param"} through the D2C invoker. True only when the
        /// reply's result is true; a missing invoker or an exception gives false.
        /// </summary>
        protected async Task<bool> D2CPut(string endpoint, JObject param)
        {
            try
            {
                JObject response = await _initializer.GetD2CInvokeFunction()(new JObject { { "endpoint", endpoint }, { "method", "Put" }, { "param", param } });
                return true == JsonParser.ToObject<bool?>(response?["result"]);
            }
            catch (Exception ex)
            {
                Log.logger.Error($"D2C {endpoint} failed: {ex.Message}");
                return false;
            }
        }

        private static JToken ToToken(object? value)
        {
            return null == value ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);
        }
    }
}
