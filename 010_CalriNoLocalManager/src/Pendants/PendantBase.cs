/*
 * Defines the contract for a pendant terminal: connecting, writing text or raw bytes, clearing the
 * screen, beeping and running an idle timer. The sequence and key properties let callers work with
 * each device's own control bytes and key codes through one interface, without fixed values.
 * IPendantInputData describes one editable value tagged with an InputType. It raises
 * OnInputCommand in the same shape as host commands.
 */
using System;
using CalriNo.LocalManager;

namespace CalriNo.LocalManager.Pendants
{
    /// <summary>
    /// String is value 0, so it is the default input type.
    /// </summary>
    public enum InputType
    {
        String,
        Password,
        Number,
        IPAddress,
    }

    public delegate void BeforeDisplayCallback();

    public delegate void MenuCallback(byte pbValue);

    public interface IPendant
    {
        event InputIdleHandler  OnInputIdle;    // These events MUST be implemented by all 
        event InputValueHandler OnInputValue;   // inheritors of this interface

        bool Connect();
        bool Disconnect();

        void  ClearScreen();

        void StartIdleTimer();
        /// <summary>
        /// The single object parameter matches System.Threading.TimerCallback, so this method can
        /// be passed to a timer directly.
        /// </summary>
        void IdleTimeoutCallback(object stateInfo);

        void Write(byte[] byteLine);
        void Write(string stringLine);
        void WriteLine(string stringLine);
        void WriteLine();
        void Beep();

        bool IsTextCharacter(byte testCharacter);

        // Accessors for pendant specific C-chars
        byte[] ClearScreenSequence  { get; }
        byte[] CarriageReturnSequence { get; }
        char SelectedLineCharacter  { get; }
        byte[] DeleteCharSequence   { get; }
        byte[] BeepSequence         { get; }

        /// <summary>
        /// This is a method rather than a property because the bytes depend on the requested row
        /// and column.
        /// </summary>
        byte[] SetCursorPositionSequence(uint posRow, uint posColumn);
        byte[] ShowEditCursorSequence { get; }
        byte[] HideCursorSequence { get; }

        // Key values
        byte UpKey { get; }
        byte DownKey { get; }
        byte LeftKey { get; }
        byte RightKey { get; }
        byte D0Key { get; }
        byte D1Key { get; }
        byte D2Key { get; }
        byte D3Key { get; }
        byte D4Key { get; }
        byte D9Key { get; }
        byte EscapeKey { get; }
        byte EnterKey { get; }
        byte DeleteKey { get; }
        byte BackspaceKey { get; }
        byte TabKey { get; }
        byte PeriodKey { get; }
        byte MinusKey { get; }

        /// <summary>
        /// Being uint, the timeout cannot be negative.
        /// </summary>
        uint IdleTimeout { get; set; }
    }

    public interface IPendantInputData
    {
        InputType ValueType { get; }
        String    Value     { get; }
        String    Description { get; set; }

        void UpdateValue(String pstrValue);
        /// <summary>
        /// A handler receives the requesting HostTypes value and the command split into strings,
        /// and returns reply lines.
        /// </summary>
        event InputCommandHandler OnInputCommand;
    }
}
