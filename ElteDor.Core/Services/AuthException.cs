/*
 * Message-only exception that AuthService throws for rejected account operations.
 */
using System;

namespace ElteDor.Core.Services;

public class AuthException : Exception
{
    public AuthException(string message) : base(message)
    {
    }
}
