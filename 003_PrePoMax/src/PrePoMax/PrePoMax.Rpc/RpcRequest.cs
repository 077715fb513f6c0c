/*
 * Turns one line of JSON into a request with its id kept as JSON text, its method and its named
 * arguments, or into the error response to answer with. Requests made inside the program come from
 * Create instead. Handlers read arguments through the typed getters, which treat a missing or null
 * argument as absent. They throw RpcException with InvalidParams for a wrong type, a missing
 * required argument, a value outside the allowed ones, or an argument the method does not know.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrePoMax.Rpc
{
    // One JSON-RPC 2.0 request: its id, method and named arguments.
    public class RpcRequest
    {
        // Variables                                                                                                                
        private readonly string _id;
        private readonly string _method;
        private readonly Dictionary<string, object> _parameters;


        // Properties                                                                                                               
        // The id as JSON text; null for a notification.
        public string Id { get { return _id; } }
        public string Method { get { return _method; } }
        public bool IsNotification { get { return _id == null; } }
        // The note an echo of the call is written under in the Python panel; null for the method's own.
        public string EchoNote { get; set; }


        // Constructors                                                                                                             
        private RpcRequest(string id, string method, Dictionary<string, object> parameters)
        {
            _id = id;
            _method = method;
            // The dictionary is never null afterwards, so the getters need no null check.
            _parameters = parameters ?? new Dictionary<string, object>();
        }


        // Static methods                                                                                                           
        // A request made inside the application, as by the MCP tools.
        public static RpcRequest Create(string method, Dictionary<string, object> parameters)
        {
            // The id "0" keeps the request from being a notification; the parameters are copied so
            // later changes to the caller's dictionary do not reach the request.
            return new RpcRequest("0", method, parameters == null ? null : new Dictionary<string, object>(parameters));
        }
        // Reads one line of the pipe. A line that is no request gives the error response to answer with.
        public static bool TryParse(string line, out RpcRequest request, out RpcResponse parseError)
        {
            request = null;
            parseError = null;
            if (!JsonReader.TryParse(line, out object root, out string error))
            {
                // A line that is not JSON has no readable id, so the error is answered without
                // one.
                parseError = RpcResponse.FromError(null, RpcErrorCodes.ParseError, "The request is not valid JSON: " + error);
                return false;
            }
            Dictionary<string, object> dictionary = root as Dictionary<string, object>;
            string id = null;
            if (dictionary != null && dictionary.TryGetValue("id", out object idValue))
            {
                // Only a string, number or null id is kept; for example an id of 7 becomes the
                // text 7 and "a" becomes "a" with quotes.
                if (idValue is string || idValue is double || idValue == null) id = ToJson(idValue);
            }
            // The error carries the id read so far, so the client can match the refusal to its
            // request.
            if (dictionary == null || !(JsonReader.GetItem(dictionary, "method") is string method) || method.Length == 0)
            {
                parseError = RpcResponse.FromError(id, RpcErrorCodes.InvalidRequest, "The request must be a JSON object with a method.");
                return false;
            }
            object parameters = JsonReader.GetItem(dictionary, "params");
            // Missing or null params are allowed; positional params given as an array are refused.
            if (parameters != null && !(parameters is Dictionary<string, object>))
            {
                parseError = RpcResponse.FromError(id, RpcErrorCodes.InvalidParams, "The params of a request must be an object of named arguments.");
                return false;
            }
            // A present id of another type, such as true, is kept as null, so the request is still
            // answered; only a request with no id key at all is a notification.
            request = new RpcRequest(dictionary.ContainsKey("id") ? id ?? "null" : null, method, (Dictionary<string, object>)parameters);
            return true;
        }
        private static string ToJson(object value)
        {
            if (value == null) return "null";
            if (value is string text) return JsonWriter.Quote(text);
            // Only a double reaches this line, since the id is kept only for a string, a double or
            // null.
            return JsonWriter.FormatNumber((double)value);
        }


        // Methods                                                                                                                  
        public bool Has(string name)
        {
            // A JSON null counts as absent, so the getters return their default for it.
            return _parameters.TryGetValue(name, out object value) && value != null;
        }
        public string GetString(string name, string defaultValue)
        {
            if (!Has(name)) return defaultValue;
            if (_parameters[name] is string value) return value;
            throw InvalidArgument(name, "a string");
        }
        public int GetInt(string name, int defaultValue)
        {
            if (!Has(name)) return defaultValue;
            // An int comes from dictionaries built in the program by Create; JSON numbers arrive
            // as double.
            if (_parameters[name] is int integer) return integer;
            // A whole double in int range is accepted, as 3.0 gives 3; 3.5 or 3E10 is refused.
            if (_parameters[name] is double value && value == Math.Floor(value) && value >= int.MinValue && value <= int.MaxValue)
                return (int)value;
            throw InvalidArgument(name, "an integer");
        }
        public bool GetBool(string name, bool defaultValue)
        {
            if (!Has(name)) return defaultValue;
            if (_parameters[name] is bool value) return value;
            throw InvalidArgument(name, "true or false");
        }
        public string RequireString(string name)
        {
            string value = GetString(name, null);
            // A value of the wrong type has already thrown in GetString, so this message is only
            // for a missing or null argument.
            if (value == null) throw new RpcException(RpcErrorCodes.InvalidParams, "The argument " + name + " is required.");
            return value;
        }
        public string RequireOneOf(string name, string[] values)
        {
            string value = RequireString(name);
            // The comparison is exact and case-sensitive, so "Exec" does not match "exec".
            if (Array.IndexOf(values, value) < 0)
                throw new RpcException(RpcErrorCodes.InvalidParams, "The argument " + name + " must be one of " +
                                       string.Join(", ", values) + ", not '" + value + "'.");
            return value;
        }
        public void RefuseUnknownParameters(string[] names)
        {
            // The first unknown name throws, even when its value is null.
            foreach (string name in _parameters.Keys)
            {
                if (Array.IndexOf(names, name) < 0)
                    throw new RpcException(RpcErrorCodes.InvalidParams, "The method " + _method + " has no argument " + name +
                                           (names.Length == 0 ? "; it takes none." : "; it takes " + string.Join(", ", names) + "."));
            }
        }
        private RpcException InvalidArgument(string name, string kind)
        {
            return new RpcException(RpcErrorCodes.InvalidParams, "The argument " + name + " must be " + kind + ".");
        }
    }
}
