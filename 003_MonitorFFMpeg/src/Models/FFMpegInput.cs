/*
 * Carries the encoder's command-line arguments as an array of strings.
 */
namespace Monitor.FFMpeg.Models
{
    public class FFMpegInput
    {
        public string[] Args { get; set; }
    }
}
