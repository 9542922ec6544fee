/*
 * Drives the pendant menus the way a user at the terminal would. Terminal creates a socat pty pair
 * at COM1's mapped path, starts the manager on it, and records everything the pendant writes on a
 * reader thread. Each Press sends one key and then waits for a new screen that shows an expected
 * resource string. Expected texts come from the pendant's own resources through Text and Mode, so
 * the checks follow the resources rather than fixed wording. Tests that change shared state, such
 * as the IP settings, the user PIN or the engine's event handler, restore it in finally blocks.
 * The last two tests skip the manager: one drives a PendantHost with a scripted command handler,
 * the other reads a HyperTerminalPendant's key codes directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalriNo.CommonLib.General;
using CalriNo.LECEngine;
using CalriNo.LECHardwareAbstraction;
using CalriNo.LECHardwareAbstraction.Utilities;
using CalriNo.LocalManager;
using CalriNo.LocalManager.Hosts;
using CalriNo.LocalManager.Pendants;
using Xunit;

namespace CalriNo.Tests.LocalMgr
{
    /// <summary>
    /// The QTERM-J10 pendant on COM1 (tests/App.config: pty/com1) through PendantHost as
    /// LocalModeManager wires it; the test is the terminal at the other end of the pty pair.
    /// </summary>
    [Collection("Board")]
    public class PendantTests
    {
        /// <summary>
        /// These are the bytes the terminal sends for the keys: carriage return, DEL and ESC.
        /// </summary>
        private const char Enter = '\r', Delete = '\x7f', Escape = '\x1b';

        [Fact]
        public void StartUpShowsTheBannerAndTheHomeMenuOnTheTerminal()
        {
            using (Terminal terminal = new Terminal())
            {
                // This is checked against the whole output, because Screen keeps only what follows
                // the last clear.
                Assert.Contains("Sample Devices Co", terminal.Output);
                Assert.Contains(AdminSettings.OtherSettings.FriendlyName, terminal.Screen);
                Assert.Contains(Mode("LANStreamTitle"), terminal.Screen);
            }
        }

        [Fact]
        public void WrongUserPinIsRefused()
        {
            using (Terminal terminal = new Terminal())
            {
                terminal.Press('x', "SelectLocal");
                terminal.Press('1', "UserChallenge");
                // "*" is not a resource key, so WaitFor looks for the echoed mask character
                // itself.
                terminal.Press('9', "*");
                terminal.Press(Enter, "NoMatchTitle1");
                // After the refusal the pendant returns to the PIN prompt on its own, and control
                // stays with LANStream.
                terminal.WaitFor("UserChallenge");
                Assert.Equal(HostTypes.LANStream, terminal.Manager.HostInControl);
                terminal.Press(Escape, "SelectLocal");
            }
        }

        [Fact]
        public void LanClientTakingControlIsShownAndThePendantTakesItBack()
        {
            using (Terminal terminal = new Terminal())
            using (LanClient lan = new LanClient())
            {
                terminal.TakeControl();
                // The LAN client takes control away from the pendant, and the pendant's home
                // screen then shows LAN mode.
                Assert.Equal("ACK", lan.Send("TakeHostControl"));
                terminal.WaitFor(Mode("LANTitle"));
                terminal.Press('x', "ConnectedClientTitle");
                // Screen turns each CR into a newline, so the mode line, the client title and the
                // client's address appear as consecutive lines.
                Assert.Contains(Mode("LANTitle") + "\n" + Text("ConnectedClientTitle") + "\n127.0.0.1\n", terminal.Screen);
                terminal.Press('1', "UserChallenge");
                foreach (char c in AdminSettings.OtherSettings.UserPassword)
                    terminal.Press(c, "UserChallenge");
                // The confirmation screen shows the address of the client losing control, and '1'
                // hands control to the pendant.
                terminal.Press(Enter, "AskLocalTitle");
                Assert.Contains("127.0.0.1", terminal.Screen);
                terminal.Press('1', "LocalMenuTitle");
                Assert.Equal("Pendant", lan.Send("GetHostInControl"));
            }
        }

        [Fact]
        public void SampleJobSelectedAndRunOnceFromTheMenusReturnsToIdle()
        {
            int iEndJobs = 0;
            // Events with opcode 66 are counted with Interlocked because they can be raised on
            // another thread.
            AsyncFPGAEventHandler onEvent = (opcode, payload) => { if (opcode == 66) Interlocked.Increment(ref iEndJobs); };
            using (Terminal terminal = new Terminal())
            {
                terminal.TakeControl();
                LECJobEngine.Instance.OnAsyncFPGAEvent += onEvent;
                try
                {
                    terminal.Press('2', "SelectFileSouce");
                    terminal.Press('1', "SelectJobTitle");
                    // Down (b) through the flash folder's list (other tests add files) to the sample job.
                    int iSample;
                    // The menu is taken to list files in the same order as the API's
                    // comma-separated list, so the sample's index there is the number of down
                    // presses. An index of 0 means no presses.
                    using (LanClient lan = new LanClient())
                        iSample = Array.IndexOf(lan.Send("GetFlashJobFileList").Split(','), "Sample.job");
                    for (int i = 0; i < iSample; i++)
                        terminal.Press('b', "SelectJobTitle");
                    Assert.Contains(">Sample", terminal.Screen);
                    terminal.Press(Enter, "JobModeTitle");
                    terminal.Press('1', "AskStartTitle");
                    terminal.Press('1', "SentTitle");
                    // The test waits for exactly one counted event and for the engine to be back
                    // at Idle before answering the run-again prompt.
                    Assert.True(Poll.Until(() => iEndJobs == 1 && LECJobEngine.Instance.EngineStatus == JobOpStatus.Idle));
                    terminal.Press('1', "AskStartAgainTitle");
                }
                finally
                {
                    // The handler is removed in finally because the engine instance is shared with
                    // later tests.
                    LECJobEngine.Instance.OnAsyncFPGAEvent -= onEvent;
                }
            }
        }

        [Fact]
        public void AddressEditedOnThePendantIsWhatGetLocalIPAnswers()
        {
            // The board's IP settings are saved here and put back in finally, because the edit
            // below changes the address that later tests see.
            IPConfig oSaved = LECHAL.Instance.WinCEIPSettings;
            try
            {
                using (Terminal terminal = new Terminal())
                {
                    terminal.TakeControl();
                    terminal.Press('3', "AdminChallenge");
                    foreach (char c in AdminSettings.OtherSettings.AdminPassword)
                        terminal.Press(c, "AdminChallenge");
                    terminal.Press(Enter, "SelectAdv1");
                    terminal.Press('1', "DeviceSettingsTitle");
                    terminal.Press('2', "SelectChange");
                    terminal.Press('1', "SelectSwitch");
                    // Static mode is selected first only when the board is not already in it.
                    if (LECHAL.Instance.WinCEIPSettings.IPMode != DHCPModeType.Static)
                        terminal.Press('1', "StaticIP");
                    terminal.Press('2', "StaticAddress");
                    // For "10", the keys are DEL DEL DEL '1' '0' and then '.'. The four fields
                    // take 12 deletes, 5 digits and 3 dots, so 20 presses in all, each waiting for
                    // the edit screen.
                    terminal.Press('1', "EditInstrTitle");
                    // Each field: three deletes empty it, then the digits; '.' moves to the next one.
                    foreach (char c in string.Join(".", new[] { "10", "1", "2", "3" }.Select(f => new string(Delete, 3) + f)))
                        terminal.Press(c, "EditInstrTitle");
                    terminal.Press(Enter, "AskAcceptTitle");
                    terminal.Press('1', "StaticAddress");
                    // GetLocalIP over the LAN API must give the accepted address at once.
                    using (LanClient lan = new LanClient())
                        Assert.Equal("10.1.2.3", lan.Send("GetLocalIP"));
                }
            }
            finally
            {
                LECHAL.Instance.WinCEIPSettings = oSaved;
            }
        }

        [Fact]
        public void NewUserPinTypedAndConfirmedIsSaved()
        {
            using (Terminal terminal = new Terminal())
            {
                // The old PIN is restored through UpdateAdminSettings, so later tests find the
                // same saved settings.
                string strSaved = AdminSettings.OtherSettings.UserPassword;
                try
                {
                    terminal.TakeControl();
                    terminal.Press('3', "AdminChallenge");
                    foreach (char c in AdminSettings.OtherSettings.AdminPassword)
                        terminal.Press(c, "AdminChallenge");
                    terminal.Press(Enter, "SelectAdv1");
                    terminal.Press('3', "SelectUsr1");
                    terminal.Press('1', "ChangePasswordTitle");
                    foreach (char c in "123456")
                        terminal.Press(c, "ChangePasswordTitle");
                    // The second entry must match the first. After the confirmation the pendant
                    // returns to the admin user menu.
                    terminal.Press(Enter, "ConfirmPasswordTitle");
                    foreach (char c in "123456")
                        terminal.Press(c, "ConfirmPasswordTitle");
                    terminal.Press(Enter, "SelectAdv3");
                    Assert.Equal("123456", AdminSettings.OtherSettings.UserPassword);
                }
                finally
                {
                    CalriNo.CommonLib.Protocol.SettingsConfigData oSettings = AdminSettings.OtherSettings;
                    oSettings.UserPassword = strSaved;
                    AdminSettings.UpdateAdminSettings(oSettings);
                }
            }
        }

        [Fact]
        public void NoReplyToTakeControlJobLoadOrRunOnceShowsAnError()
        {
            // No manager runs here. The pty lets the host's pendant open COM1, and the terminal's
            // end is opened but never read.
            using (PtyPair pty = new PtyPair("com1"))
            using (FileStream terminal = new FileStream(pty.Theirs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
            {
                // A command handler without a reply for the three commands unless the step before
                // needs one.
                string[] astrReply = null;
                PendantHost host = new PendantHost("QTERMJ10");
                // GetLastError is always answered with ACK, and the job list holds only
                // Sample.job. The three commands get whatever astrReply holds at the time, where
                // null means no reply. Any other command gets null.
                host.OnInputCommand += (h, args) => args[0] == "GetLastError" ? new[] { "ACK" } : args[0] == "GetFlashJobFileList" ? new[] { "Sample.job" }
                    : Array.IndexOf(new[] { "TakeHostControl", "LoadFlashJob", "ExecuteJobOnce" }, args[0]) >= 0 ? astrReply : null;
                // Keys are fed straight into OnInputValue, bypassing the serial line. The result
                // is the first title line of the menu on top of the host's menu list.
                Func<string, object> keys = s =>
                {
                    foreach (char c in s)
                        host.OnInputValue((byte)c);
                    return ((PendantMenu)host.MenuList[host.MenuList.Count - 1]).Title[0];
                };
                Assert.True(host.Initialize());
                try
                {
                    // The host starts as if LAN were in control, so the remote menu offers to take
                    // control.
                    host.HostInControl = HostTypes.LAN;
                    host.StartHostAPI();
                    // Each command in turn is tried first with no reply, which must show the error
                    // screen, and then with ACK to move on to the next step.
                    Assert.Equal(Text("ErrorTitle"), keys("x11"));
                    astrReply = new[] { "ACK" };
                    Assert.Equal(Text("LocalMenuTitle"), keys("11"));
                    astrReply = null;
                    Assert.Equal(Text("ErrorTitle"), keys("21" + Enter));
                    astrReply = new[] { "ACK" };
                    keys("1" + Enter + "1");
                    astrReply = null;
                    Assert.Equal(Text("ErrorTitle"), keys("1"));
                }
                finally
                {
                    host.Disconnect();
                }
            }
        }

        [Fact]
        public void HyperTerminalKeysArriveAsItsKeyCodes()
        {
            using (PtyPair pty = new PtyPair("com1"))
            using (FileStream terminal = new FileStream(pty.Theirs, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
            {
                // The terminal's end is write-only with a buffer of 1, so each Write goes out to
                // the pty at once.
                HyperTerminalPendant pendant = new HyperTerminalPendant();
                List<byte> keys = new List<byte>();
                pendant.OnInputValue += b => { lock (keys) keys.Add(b); };
                Assert.True(pendant.Connect());
                try
                {
                    // Period and minus as the terminal sends them, then Escape, Up, Left and Delete.
                    byte[] typed = { (byte)'.', (byte)'-', 0x1b, pendant.UpKey, pendant.LeftKey, 0x7f };
                    terminal.Write(typed, 0, typed.Length);
                    terminal.Flush();
                    // The poll's result is ignored, so the assertion reports whatever bytes did
                    // arrive.
                    Poll.Until(() => { lock (keys) return keys.Count >= typed.Length; });
                    lock (keys)
                        Assert.Equal(new[] { pendant.PeriodKey, pendant.MinusKey, pendant.EscapeKey, pendant.UpKey, pendant.LeftKey, pendant.DeleteKey }, keys);
                }
                finally
                {
                    pendant.Disconnect();
                }
            }
        }

        private static string Mode(string pstrHostKey)
        {
            // The mode line on the home screen is three resource strings joined by single spaces.
            return Text("InTitle") + " " + Text(pstrHostKey) + " " + Text("ModeTitle");
        }

        private static string Text(string pstrKey)
        {
            return PendantMenu.GetStringFromResource(pstrKey);
        }

        /// <summary>
        /// The controller program started with a pty pair on COM1, and the terminal's end of it.
        /// </summary>
        private sealed class Terminal : IDisposable
        {
            private readonly PtyPair m_oPty;
            private readonly LocalMgrFixture m_oManager;
            private readonly FileStream m_oIn, m_oOut;
            private readonly StringBuilder m_oOutput = new StringBuilder();
            /// <summary>
            /// The string is split in two because "\x1bE" would read E as part of the hex escape.
            /// </summary>
            private const string Clear = "\x1b" + "E";

            public Terminal()
            {
                // The pty must be there before Initialize connects the pendant.
                m_oPty = new PtyPair("com1");
                // Both streams use a buffer of 1, so reads return bytes as they arrive and each
                // key is written at once.
                m_oIn = new FileStream(m_oPty.Theirs, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                m_oOut = new FileStream(m_oPty.Theirs, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                Thread reader = new Thread(Read);
                reader.IsBackground = true;
                // The reader starts before the manager, so nothing drawn at startup is missed.
                reader.Start();
                m_oManager = new LocalMgrFixture();
                // Tests start from the home menu once it has been drawn.
                WaitFor("Home4Title");
            }

            public LocalModeManager Manager
            {
                get { return m_oManager.Manager; }
            }

            public string Output
            {
                get { lock (m_oOutput) return m_oOutput.ToString(); }
            }

            /// <summary>
            /// The last screen drawn (after the last clear, ESC E), its rows on lines, without the
            /// cursor sequences.
            /// </summary>
            public string Screen
            {
                get
                {
                    string strOutput = Output;
                    // The +2 skips ESC E. With no clear yet, LastIndexOf returns -1, so -1 + 2 = 1
                    // and only the first character is dropped.
                    string strScreen = strOutput.Substring(strOutput.LastIndexOf(Clear, StringComparison.Ordinal) + 2);
                    return Regex.Replace(strScreen, "\x1b(I..|..)", "").Replace('\r', '\n');
                }
            }

            /// <summary>
            /// Sends a key and waits until a new screen showing the text of the resource (or the
            /// text itself) is drawn. The pendant drops a key that comes while it still handles the
            /// one before, so the key waits until the pendant's key loop is idle again.
            /// </summary>
            public void Press(char pcKey, string pstrExpect)
            {
                // Hosts[0] is read as the PendantHost. Any other host there would make this
                // GetValue throw.
                object oPendant = typeof(PendantHost).GetField("Pendant", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_oManager.Hosts[0]);
                FieldInfo oProcessing = oPendant.GetType().GetField("processingCommand", BindingFlags.NonPublic | BindingFlags.Instance);
                ManualResetEvent oNewCharacter = (ManualResetEvent)oPendant.GetType().GetField("NewCharacterEvent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oPendant);
                // WaitOne(0) checks the event without blocking, so this returns once no key is
                // being handled or pending.
                Assert.True(Poll.Until(() => !(bool)oProcessing.GetValue(oPendant) && !oNewCharacter.WaitOne(0)));
                // Only a clear written after this mark counts, so an earlier screen cannot satisfy
                // the wait.
                int iMark = Output.Length;
                m_oOut.WriteByte((byte)pcKey);
                m_oOut.Flush();
                // The message gives the key's code, because Enter, DEL and ESC would not print.
                Assert.True(Poll.Until(() => Output.IndexOf(Clear, iMark, StringComparison.Ordinal) >= 0), "no screen after " + (int)pcKey);
                WaitFor(pstrExpect);
            }

            public void WaitFor(string pstrExpect)
            {
                // A key with no resource string is looked for as literal text.
                string strExpect = Text(pstrExpect) ?? pstrExpect;
                Assert.True(Poll.Until(() => Regex.IsMatch(Output, "\x1bI..$") && Screen.Contains(strExpect)),
                    "'" + strExpect + "' not on the screen: " + Screen);
            }

            /// <summary>
            /// From the home menu to the local menu through the remote menu's Take control and the
            /// user PIN.
            /// </summary>
            public void TakeControl()
            {
                Press('x', "SelectLocal");
                Press('1', "UserChallenge");
                foreach (char c in AdminSettings.OtherSettings.UserPassword)
                    Press(c, "UserChallenge");
                Press(Enter, "LocalMenuTitle");
                Assert.Equal(HostTypes.Pendant, Manager.HostInControl);
            }

            private void Read()
            {
                byte[] abyteBuffer = new byte[256];
                try
                {
                    int iRead;
                    while ((iRead = m_oIn.Read(abyteBuffer, 0, abyteBuffer.Length)) > 0)
                    {
                        // Code page 28591 maps each byte to one character, so escape bytes reach
                        // the output unchanged.
                        lock (m_oOutput) m_oOutput.Append(Encoding.GetEncoding(28591).GetString(abyteBuffer, 0, iRead));
                    }
                }
                catch (Exception)
                {
                    // The pty pair is gone.
                }
            }

            public void Dispose()
            {
                // The manager stops before the pty pair goes away. The reader thread ends when its
                // Read returns 0 or throws.
                m_oManager.Dispose();
                m_oPty.Dispose();
                m_oIn.Dispose();
                m_oOut.Dispose();
            }
        }
    }
}
