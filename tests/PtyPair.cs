using System;
using System.Diagnostics;
using System.IO;

namespace CalriNo.Tests
{
    /// <summary>
    /// A pty pair made by socat: Ours is the device tests/App.config maps a Windows CE port name onto
    /// (pty/NAME, relative like the mapping), Theirs the other end, where a test plays the device.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process m_oSocat;
        public readonly string Ours;
        public readonly string Theirs;

        public PtyPair(string name)
        {
            Ours = Path.Combine(Directory.GetCurrentDirectory(), "pty", name);
            Directory.CreateDirectory(Path.GetDirectoryName(Ours));
            Theirs = Ours + "-other";
            File.Delete(Ours);
            File.Delete(Theirs);
            m_oSocat = Process.Start("socat", "pty,raw,echo=0,link=" + Ours + " pty,raw,echo=0,link=" + Theirs);
            if (!Poll.Until(() => File.Exists(Ours) && File.Exists(Theirs)))
                throw new InvalidOperationException("socat made no pty pair");
        }

        public void Dispose()
        {
            // Killed outright, socat leaves its links behind.
            m_oSocat.Kill();
            m_oSocat.WaitForExit();
            File.Delete(Ours);
            File.Delete(Theirs);
        }
    }
}
