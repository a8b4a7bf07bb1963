/*
 * Channel for JSON text: incoming strings arrive through OnInput, outgoing ones go through Output.
 */
using System;

using talrivan.Logging;

namespace talrivan.Messaging
{
    public interface IMessagingTransport
    {
		Action<string> OnInput { get; set; }

		void SetLogReporter(ILogReporter logReporter);

		void Start();
		void Output(string json);
    }
}
