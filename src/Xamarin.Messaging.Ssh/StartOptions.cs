/*
 * Holds an identifier and a local timestamp for a start request and renders them as a display
 * string or as two command-line style arguments.
 */
using System;
using System.Linq;

namespace Xamarin.Messaging.Ssh
{
    public class StartOptions
    {
        public StartOptions()
        {
            // Keeps only the part of a new GUID before its first hyphen: eight hex characters.
            Id = Guid.NewGuid().ToString().Split('-').First();
            DateTime = DateTime.Now;
        }

        /// <summary>
        /// Each read returns a new instance with its own Id and time.
        /// </summary>
        public static StartOptions Default
        {
            get
            {
                return new StartOptions();
            }
        }

        public string Id
        {
            get;
            set;
        }

        public DateTime DateTime
        {
            get;
            set;
        }

        public string GetFormattedDateTime() 
        {
            // Dashes and a double underscore stand where spaces and colons would be, so the result
            // contains neither character.
            return DateTime.ToString("yyyy-MM-dd__HH-mm-ss");
        }

        public string[] ToArgs() 
        {
            return new string[]
            {
                string.Format("-processId={0}", Id),
                string.Format("-dateTime={0}", GetFormattedDateTime())
            };
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Id, GetFormattedDateTime());
        }
    }
}
