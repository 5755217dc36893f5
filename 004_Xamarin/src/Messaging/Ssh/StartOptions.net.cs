/*
 * Identifies a started process by a short random id and its start time, and renders both as
 * command-line arguments or as a display string.
 */
using System;
using System.Linq;

namespace Xamarin.Messaging.Ssh
{
    public class StartOptions
    {
        public StartOptions()
        {
            // Keeps only the first group of a GUID, eight hex characters, which is short but not
            // guaranteed unique.
            Id = Guid.NewGuid().ToString().Split('-').First();
            DateTime = DateTime.Now;
        }

        public static StartOptions Default
        {
            // Each read builds a new instance with a fresh id and the current time; no instance is
            // shared.
            get { return new StartOptions(); }
        }

        public string Id { get; set; }

        public DateTime DateTime { get; set; }

        public string GetFormattedDateTime()
        {
            // Uses local time and contains no colons or spaces, so the value stays one argument
            // and is usable in file names.
            return DateTime.ToString("yyyy-MM-dd__HH-mm-ss");
        }

        public string[] ToArgs()
        {
            return new string[]
            {
                String.Format("-processId={0}", Id),
                String.Format("-dateTime={0}", GetFormattedDateTime())
            };
        }

        public override string ToString()
        {
            return String.Format("{0} {1}", Id, GetFormattedDateTime());
        }
    }
}
