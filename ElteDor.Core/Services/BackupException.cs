/*
 * Message-only exception that BackupService throws when refusing a backup or restore.
 */
using System;

namespace ElteDor.Core.Services;

public class BackupException : Exception
{
    public BackupException(string message) : base(message)
    {
    }
}
