using System.IO;
using FendaVia.Em2s;

namespace Lordetro.Em2s.Application.DataConnectors.Json
{
    /// <summary>
    /// Wraps a stream that is read only once, on the first call to Value; later calls return the
    /// cached text.
    /// </summary>
    public class DeferredStreamContent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeferredStreamContent"/> class.
        /// Constructor that takes the stream to wrap.
        /// </summary>
        /// <param name="data">The stream content.</param>
        public DeferredStreamContent(Stream data)
        {
            ValidationHelper.IsNotNull(data);
            this.data = data;
        }

        /// <summary>
        /// Gets the content value as a string
        /// </summary>
        /// <returns>the json formatted string</returns>
        public string Value()
        {
            if (!streamUsed)
            {
                // Disposing the reader also disposes the wrapped stream, so the text is cached
                // because the stream cannot be read again.
                using (var reader = new StreamReader(this.data))
                {
                    value = reader.ReadToEnd();
                    // Set only after ReadToEnd succeeds, so a failed read is retried on the next
                    // call.
                    streamUsed = true;
                }
            }
            return this.value;
        }

        #region privates

        /// <summary>
        /// The data
        /// </summary>
        private readonly Stream data;

        /// <summary>
        /// The stream used
        /// </summary>
        private bool streamUsed;

        /// <summary>
        /// The data value.
        /// </summary>
        private string value = string.Empty;

        #endregion
    }
}
