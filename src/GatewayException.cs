using System;
using System.Linq;
using System.Windows.Forms;

// Exception for errors that might arise from the gateway
internal sealed class GatewayException : Exception
{
    /// <summary>
    /// The message becomes Exception.Message, the readable text shown on display.
    /// </summary>
    public GatewayException(string message) : base(message) { }
}
