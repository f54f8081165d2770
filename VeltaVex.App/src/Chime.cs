/*
 * Plays the bundled done.wav, loading it once into a cached SoundPlayer on first use. A missing
 * sample or a load or playback error makes the call do nothing.
 */
using System;
using System.IO;
using System.Media;

namespace VeltaVex.App;

public static class Chime
{
    static SoundPlayer? _player;

    public static void Play()
    {
        try
        {
            if (_player is null)
            {
                var bytes = App.Fixture("done.wav");
                // With no sample, _player stays null, so every later call tries the load again.
                if (bytes is null) return;
                _player = new SoundPlayer(new MemoryStream(bytes));
                _player.Load();
            }
            _player.Play();
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException)
        { /* a 'done' sound that cannot load is still a done */ }
    }
}
