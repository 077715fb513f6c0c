/*
 * Builds JSON-RPC 2.0 response lines through two factory methods, each of which uses a JsonWriter
 * to emit one object holding the version tag, the request id and either a result or an error
 * member. The private constructor keeps callers to these factories, and IsError records which one
 * built the line.
 */
namespace PrePoMax.Rpc
{
    // One JSON-RPC 2.0 response, written as one line.
    public class RpcResponse
    {
        // Properties                                                                                                               
        public string Line { get; }
        public bool IsError { get; }


        // Constructors                                                                                                             
        private RpcResponse(string line, bool isError)
        {
            Line = line;
            IsError = isError;
        }


        // Static methods                                                                                                           
        // The result is JSON text; the id is the request's id as JSON text.
        public static RpcResponse FromResult(string id, string result)
        {
            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("jsonrpc", "2.0");
            writer.WriteRawValue("id", id);
            // A null or empty result is written as an empty object, so a success response still
            // carries a result member.
            writer.WriteRawValue("result", string.IsNullOrEmpty(result) ? "{}" : result);
            writer.EndObject();
            return new RpcResponse(writer.ToString(), false);
        }
        public static RpcResponse FromError(string id, int code, string message)
        {
            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("jsonrpc", "2.0");
            // The id is written raw, so the caller passes it already in JSON form, for example 7
            // or a quoted string.
            writer.WriteRawValue("id", id);
            writer.BeginObject("error");
            writer.WriteValue("code", code);
            writer.WriteValue("message", message ?? "");
            // The first EndObject closes the nested error object and the second closes the
            // response.
            writer.EndObject();
            writer.EndObject();
            return new RpcResponse(writer.ToString(), true);
        }
    }
}
