/*
 * Dispatches HTTP calls to business classes by reflection. WebCall and WebCall3 both go through
 * WebWorkCall: it reads the body, decompresses it if needed, picks a BLL class and a Model request
 * type from the class and action names, and parses the JSON into Request<T>. It then invokes the
 * generic action method and returns its string result, compressed again when the request was. The
 * static assembly fields must be set before any call and are shared by every per-call instance.
 * Any exception during dispatch becomes a FAILED Response<DefaultResponse>, encoded the same way
 * as a success.
 */
using PosServer.BLL;
using PosServer.Model;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json;
using System.Data;

namespace PosServer.Service
{
    /// <summary>
    /// PerCall with Multiple concurrency gives each request its own PosService, so the static
    /// assembly fields are the only state shared between concurrent calls, and they are only read
    /// here.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Multiple, InstanceContextMode = InstanceContextMode.PerCall, UseSynchronizationContext = false)]
    public class PosService: IService
    {
        /// <summary>
        /// Searched for PosServer.BLL.{className} types; the WCFService constructor fills it, and
        /// dispatch cannot resolve any class until it is set.
        /// </summary>
        public static Assembly mAssemblyBLL; 
        /// <summary>
        /// Holds the generic Request`1 and the per-action request data types.
        /// </summary>
        public static Assembly mAssemblyModel;

        public Stream Test()
        {
            Response<DefaultResponse> res = new Response<DefaultResponse>()
            {
                Code = Codes.SUCCESS,
                Message = "欢迎访问" + System.Environment.MachineName
            };            

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json;charset=utf-8";
            //序列化对象
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Response<DefaultResponse>));
            MemoryStream ms2 = new MemoryStream();
            ser.WriteObject(ms2, res);
            // Rewound so the host streams the serialized JSON from its start instead of from the
            // end.
            ms2.Position = 0;            
          
            return ms2;
        }

        /// <summary>
        /// Answers 404 with an empty body for every file name.
        /// </summary>
        public Stream GetFile(string filename)
        {
            WebOperationContext ctx = WebOperationContext.Current;
            ctx.OutgoingResponse.ContentType = "image/jpeg";            
            ctx.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            return new MemoryStream(new byte[0]);
        }

        /// <summary>
        /// Binary route: the request body is decompressed and the reply compressed.
        /// </summary>
        public Stream WebCall(Stream inputStream, string className, string actionName)
        {
            WebOperationContext wctx = WebOperationContext.Current;

            return WebWorkCall(inputStream, wctx, className, actionName, true);
        }
        /// <summary>
        /// Plain route: the body and reply are UTF-8 JSON text.
        /// </summary>
        public Stream WebCall3(Stream inputStream, string className, string actionName)
        {
            WebOperationContext wctx = WebOperationContext.Current;

            return WebWorkCall(inputStream, wctx, className, actionName, false);
        }
        private static Stream WebWorkCall(Stream inputStream, WebOperationContext wctx, string className, string actionName, bool compressData)
        {
            // Declared outside the try so the catch can append the received JSON to its log text.
            string req_json = string.Empty;
            try
            {
                className = className ?? "";
                actionName = actionName ?? "";

                byte[] req_bytes = inputStream.ReadBytes();               
                if (compressData)
                {
                    // An empty body yields null here; encoding req_json later then throws, and the
                    // client gets a FAILED reply.
                    req_json = GetRequestParameters(req_bytes);
                }
                else
                {
                    req_json = Encoding.UTF8.GetString(req_bytes);
                }

                // Loose parse used only to read ShopID for routing. A malformed body leaves
                // req_obj null and routing falls back to the plain class name, while the strict
                // parse below raises the error.
                Request<object> req_obj = null;
                try
                {
                    req_obj = JsonConvert.DeserializeObject<Request<object>>(req_json);
                }catch{ }

                if (AppContext.IsDebug)
                {
                    GLog.WriteLog2(className + "\t" + actionName + "\t" + wctx.IncomingRequest.ContentType);
                }

                Type servicetype = null;
                // Example: className "Member" with a ShopID whose first config row has
                // evmetor_prod_type "eShopXN6" routes to Member_Yun. No rows, or any other value,
                // routes to PosServer.BLL.Member.
                if (className == "Member" && req_obj != null && !String.IsNullOrEmpty(req_obj.ShopID))
                {
                    DataTable dt = BLL.ConfigBll.SelectCfg(req_obj.ShopID);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        if (dt.Rows[0]["evmetor_prod_type"].ToString() == "sxposflag10" || dt.Rows[0]["evmetor_prod_type"].ToString() == "eShopXN6")
                        {
                            servicetype = mAssemblyBLL.GetType("PosServer.BLL.Member_Yun");
                        }
                        else
                            servicetype = mAssemblyBLL.GetType("PosServer.BLL." + className);
                    }
                    else
                        servicetype = mAssemblyBLL.GetType("PosServer.BLL." + className);

                }
                else
                {
                    servicetype = mAssemblyBLL.GetType("PosServer.BLL." + className);
                }

                if (servicetype == null)
                    throw new ApplicationException("请对象[PosServer.BLL." + className + "]不存在");
                Type request = null;            
                Type genericRequest = mAssemblyModel.GetType("PosServer.Model.Request`1");
                // Example: className "Order" and actionName "Pay" look for
                // PosServer.Model.OrderPayRequest. If that type is absent, DefaultRequest is used,
                // so the action still receives a Request<DefaultRequest>.
                Type requestData = mAssemblyModel.GetType("PosServer.Model." + className + actionName + "Request");

                if (requestData == null)
                {
                    requestData = mAssemblyModel.GetType("PosServer.Model.DefaultRequest");
                    request = genericRequest.MakeGenericType(requestData);
                }
                else
                    request = genericRequest.MakeGenericType(requestData);

                GLog.WritewcfLog(DateTime.Now.ToString() + "-receive:" + req_json);
                // The body has been fully read by now, so the input stream is released before the
                // slower parse and invoke.
                inputStream.Dispose();

                if (AppContext.IsDebug)
                {
                    GLog.WriteLog2(req_json);
                }

                object objRequest = null;
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(req_json)))
                {
                    // The binding parse uses DataContractJsonSerializer on the closed Request<T>,
                    // so JSON member names follow that type's data contract, not Newtonsoft's
                    // rules.
                    objRequest = new DataContractJsonSerializer(request).ReadObject(ms);
                }
                if (objRequest == null)
                    throw new ApplicationException("ReadObject失败");
                // Lookup is by name only, and MakeGenericMethod below requires the action to be a
                // generic method definition with one type parameter. Overloads or a non-generic
                // action throw, and the catch turns that into a FAILED reply.
                MethodInfo actionMethod = servicetype.GetMethod(actionName);
                if (actionMethod == null)
                    throw new ApplicationException("请求对象方法[PosServer.BLL." + className + "." + actionName + "]不存在");
                Type reqType = objRequest.GetType();
                // A new instance of the BLL class serves each call; the result is cast with as, so
                // a non-string return comes back as null.
                string responseJson = actionMethod.MakeGenericMethod(reqType).Invoke(Activator.CreateInstance(servicetype), new object[] { objRequest }) as string;
               
                GLog.WritewcfLog(DateTime.Now.ToString() + "-response:" + responseJson);

                byte[] bytes;
                if (compressData)
                {
                    bytes = GetResponseData(responseJson);
                }
                else
                {
                    bytes = Encoding.UTF8.GetBytes(responseJson);
                }               
                // ContentLength is set from the final byte count so the streamed reply carries an
                // exact length.
                wctx.OutgoingResponse.ContentType = "application/octet-stream;charset=utf-8";
                wctx.OutgoingResponse.ContentLength = bytes.Length;
                return new MemoryStream(bytes);
            }
            catch (Exception ex)
            {       
                // Only this short form, including any inner exception message, is logged and shown
                // to the client.
                string logstr_short = className + "#" + actionName + ":" + ex.Message;
                if(ex.InnerException!=null)
                    logstr_short+=ex.InnerException.Message;
                string logstr = className + "#" + actionName + ":" + ex.ToString();
                if (!String.IsNullOrEmpty(req_json))
                    logstr += "JSON=>" + req_json;
                GLog.WritewcfLog(DateTime.Now.ToString() + "-response:" + logstr_short);
                Response<DefaultResponse> res = new Response<DefaultResponse>()
                {
                    Code = Codes.FAILED,
                    Message = "请联系管理员:" + logstr_short
                };

                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Response<DefaultResponse>));
                string fullReturn=String.Empty;
                byte[] bytes = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.WriteObject(ms, res);
                    ms.Flush();
                    fullReturn = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                }
                // The error reply is encoded the same way as a success, so a client decodes both
                // with one path.
                if (compressData)
                {
                    bytes = GetResponseData(fullReturn);
                }
                else
                {
                    bytes = Encoding.UTF8.GetBytes(fullReturn);
                }                
                wctx.OutgoingResponse.ContentType = "application/octet-stream;charset=utf-8";
                wctx.OutgoingResponse.ContentLength = bytes.Length;

                return new MemoryStream(bytes);
            }
        }

        /// <summary>
        /// Decompresses the body, starting with an 8000-byte buffer and doubling it while the
        /// native call reports the -5 code: 8000, then 16000, then 32000. The whole buffer is
        /// decoded, not just destlen bytes, so TrimEnd strips the zero padding left after the real
        /// text.
        /// </summary>
        private static String GetRequestParameters(byte[] bytes)
        {

            if (bytes.Length == 0)
                return null;

            uint srclen = (uint)bytes.Length;
            uint destlen = 8000;
            byte[] destbytes = new byte[destlen];
            while (AppContext.uncompress(ref destbytes[0], ref destlen, ref bytes[0], srclen) == -5) // Z_BUF_ERROR: 缓冲区不够, 加倍再解
            {
                // Sized from the array length rather than destlen, since the failed call receives
                // destlen by ref and may have changed it.
                destlen = (uint)destbytes.Length * 2;
                destbytes = new byte[destlen];
            }

            String jsonstr = Encoding.UTF8.GetString(destbytes);

            return jsonstr.TrimEnd('\0');

        }

        /// <summary>
        /// Example: a 5000-byte UTF-8 reply gets a 5000 + 5 + 13 = 5018-byte buffer. After
        /// compression destlen holds the compressed size, and the array is trimmed to it.
        /// </summary>
        private static byte[] GetResponseData(String json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            uint srclen = (uint)bytes.Length;
            uint destlen = srclen + srclen / 1000 + 13; // 不小于 zlib 的 compressBound
            byte[] destbytes = new byte[destlen];
            AppContext.compress(ref destbytes[0], ref destlen, ref bytes[0], srclen);
            Array.Resize(ref destbytes, (int)destlen);
            return destbytes;
        }
    }

    public static class SystemExtend
    {
        /// <summary>
        /// Reads in 32 KB chunks until Read returns 0, so a streamed body of any length is read
        /// whole into memory.
        /// </summary>
        public static byte[] ReadBytes(this Stream stream)
        {
            byte[] inBuffer = new byte[32768];
            using(MemoryStream ret = new MemoryStream())            
            {
                while (true)
                {
                    int readLen = stream.Read(inBuffer, 0, inBuffer.Length);
                    if (readLen <= 0)
                        return ret.ToArray();
                    else
                        ret.Write(inBuffer, 0, readLen);
                }
            }
        }

        /// <summary>
        /// Reads up to count bytes and stops early at end of stream. Example: count 10 with 6 bytes
        /// left returns a 6-byte array, and count 0 returns an empty array without reading.
        /// </summary>
        public static byte[] ReadBytes(this Stream stream, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count", "要求非负数");
            byte[] inBuffer = new byte[count];
            int position = 0;
            int readLen = -1;
            // readLen starts at -1 so the loop runs at least once whenever count is positive; a
            // Read of 0 ends it.
            while (readLen != 0 && count > 0)
            {
                readLen = stream.Read(inBuffer, position, count);
                count -= readLen;
                position += readLen;
            }
            if (position != inBuffer.Length)
                Array.Resize<byte>(ref inBuffer, position);
            return inBuffer;
        }
    }
}
