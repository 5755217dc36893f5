/*
 * Identifies a started process by a short random id and its local start time, and renders both as
 * command-line arguments or as text.
 */
using System;
using System.Linq;

namespace Xamarin.Messaging.Ssh
{
    public class StartOptions
    {
        public StartOptions()
        {
            // Keeps the first GUID group of 8 hex characters, e.g. 3f2504e0 from
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
            Id = Guid.NewGuid().ToString().Split('-').First();
            DateTime = DateTime.Now;
        }
        
        /// <summary>
        /// Each read builds a new instance, so the id and time differ on every call.
        /// </summary>
        public static StartOptions Default { get { return new StartOptions(); } }

        public string Id { get; set; }

        public DateTime DateTime { get; set; }

        public string GetFormattedDateTime()
        {
            // Uses dashes instead of colons and a double underscore between date and time, so the
            // text has no colons or spaces.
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
