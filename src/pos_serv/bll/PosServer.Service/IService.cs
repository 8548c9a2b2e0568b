/*
 * Declares the HTTP contract for the POS host: a file fetch by query string, two POST dispatch
 * routes keyed by class and action name, and a test route.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace PosServer.Service
{
    [ServiceContract]
    public interface IService
    {
        [OperationContract]
        [WebGet]
        Stream GetFile(string fileName);

        /// <summary>
        /// The raw request body arrives as inputStream, and the two URI segments give the class and
        /// action that PosService resolves by reflection. WebCall3 uses the same routing but does
        /// no compression.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "call/{className}/{actionName}")]
        Stream WebCall(Stream inputStream, string className, string actionName);
        [OperationContract]
        [WebInvoke(UriTemplate = "call3/{className}/{actionName}")]
        Stream WebCall3(Stream inputStream, string className, string actionName);


      
            /// <summary>
            /// Method "*" lets this route answer any HTTP verb.
            /// </summary>
            [OperationContract]
            [WebInvoke(
                ResponseFormat = WebMessageFormat.Json,
                Method = "*",
                RequestFormat = WebMessageFormat.Json,
                UriTemplate = "test")]
            Stream Test();

       
    }
}
