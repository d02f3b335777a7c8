/*
 * Checks that IncomingCallEventArgs hands its number to a handler unchanged and that a null number
 * is refused at construction.
 */
using System;
using Fenvito.Interfaces;
using Xunit;

public class FenvitoTests
{
	[Fact]
	public void IncomingCall_CarriesNumberAndRefusesNull()
	{
		string got = null;
		IncomingCallEventHandler handler = (s, e) => got = e.Number;
		handler(this, new IncomingCallEventArgs("+49 621 4711"));
		Assert.Equal("+49 621 4711", got);
		Assert.Throws<ArgumentNullException>(() => new IncomingCallEventArgs(null));
	}
}
