/*
 * Sealed exception type that carries only a message and adds no other state.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using Brarato.Core.Flight;

namespace Brarato.Game.Common.Net;

public sealed class ProtocolException : Exception
{
	public ProtocolException(string message) : base(message) { }
}
