using Microsoft.Extensions.Logging;
using Monitor.FFMpeg.Models;
using Monitor.FFMpeg;
using Monitor.FFMpeg.Helpers;


namespace Monitor.FFMpeg.Models
{
    /// <summary>
    /// Each element is appended after a space, so one element may carry several switches.
    /// </summary>
    public class FFMpegInput
    {
        public string[] Args { get; set; }
    }
}
