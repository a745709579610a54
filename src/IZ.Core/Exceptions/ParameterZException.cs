using System;
using IZ.Core.Contexts;

namespace IZ.Core.Exceptions;

/// <summary>A request whose parameters the API refuses; the message is for the caller.</summary>
public class ParameterZException : ArgumentException
{
    public ParameterZException(IZContext context, string message, Exception? inner) : base(message, inner)
    {
        context.Log.Warning("[API] refused: {message}", message);
    }
}
