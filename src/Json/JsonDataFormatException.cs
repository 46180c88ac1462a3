using System;

namespace Lordetro.Em2s.Application.DataConnectors.Json
{
    /// <summary>
    /// This kind of exception is raised when there is a json format issue. 
    /// </summary>
    public class JsonDataFormatException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonDataFormatException"/> class.
        /// </summary>
        /// <param name="message">Provide the json format error.</param>
        public JsonDataFormatException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonDataFormatException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The inner exception.</param>
        public JsonDataFormatException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
