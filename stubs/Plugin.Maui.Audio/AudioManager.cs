// Stand-in for the Plugin.Maui.Audio package (not served here). There is no sound device: a player
// reads the WAV it is given and "plays" it to no device for the length of its sound, and says so on
// standard output ("sound: played N s"), the way the host stand-in shows what a user would notice.
using System.Text;

namespace Plugin.Maui.Audio;

public interface IAudioPlayer
{
    /// <summary>Length of the sound in seconds (0 when the data is not a WAV file).</summary>
    double Duration { get; }

    /// <summary>True from Play until the sound's length has passed.</summary>
    bool IsPlaying { get; }

    void Play();
}

public class AudioManager
{
    public static AudioManager Current { get; } = new();

    public IAudioPlayer CreatePlayer(string fileName)
    {
        using var stream = File.OpenRead(fileName);
        return CreatePlayer(stream);
    }

    public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);

    sealed class AudioPlayer : IAudioPlayer
    {
        DateTime playEnd = DateTime.MinValue;

        public AudioPlayer(Stream audioStream)
        {
            using var ms = new MemoryStream();
            audioStream.CopyTo(ms);
            Duration = WavDuration(ms.ToArray());
        }

        public double Duration { get; }

        public bool IsPlaying => DateTime.UtcNow < playEnd;

        public void Play()
        {
            playEnd = DateTime.UtcNow.AddSeconds(Duration);
            Console.Out.WriteLine(FormattableString.Invariant($"sound: played {Duration:0.###} s"));
        }

        // RIFF/WAVE: after the 12-byte header come chunks of id (4), size (4) and data (padded to
        // an even size). "fmt " holds the byte rate at offset 8; "data" holds the samples.
        static double WavDuration(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                return 0;
            int byteRate = 0;
            for (long p = 12; p + 8 <= b.Length;)
            {
                string id = Encoding.ASCII.GetString(b, (int)p, 4);
                uint size = BitConverter.ToUInt32(b, (int)p + 4);
                if (id == "fmt " && size >= 16 && p + 20 <= b.Length) byteRate = BitConverter.ToInt32(b, (int)p + 16);
                else if (id == "data" && byteRate > 0) return Math.Min(size, b.Length - p - 8) / (double)byteRate;
                p += 8 + size + (size & 1);
            }
            return 0;
        }
    }
}
