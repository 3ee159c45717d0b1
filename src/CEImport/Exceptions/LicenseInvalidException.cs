/*
 * Defines the exception types the import code throws for separate failures: service, archive,
 * notification, move, license, database, account, volume, trigger, temp folder, settings and
 * merge. Callers can then catch each failure by type instead of parsing messages. Four of them
 * derive from StopApplicationException from CECommon.Exceptions and the rest from Exception
 * directly, so a StopApplicationException handler catches only the invalid license, invalid
 * database connection, account and volume types. Every type is Serializable and has the
 * (SerializationInfo, StreamingContext) constructor that runtime serialization calls when
 * rebuilding an exception. No type adds fields, so only the base state is carried.
 */
using CECommon.Exceptions;
using System;
using System.Runtime.Serialization;

namespace CEImport.Exceptions
{
    [Serializable]
    public class ServiceNotInstalledException : Exception
    {
        public ServiceNotInstalledException()
            : base()
        {
        }

        public ServiceNotInstalledException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Called by the serializer rather than by application code; the base constructor restores
        /// the message and stack trace from info.
        /// </summary>
        public ServiceNotInstalledException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class ArchiveImportedException : Exception
    {
        public ArchiveImportedException()
            : base()
        {
        }

        public ArchiveImportedException(string message)
            : base(message)
        {
        }

        public ArchiveImportedException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class NotificationFailedException : Exception
    {
        public NotificationFailedException()
            : base()
        {
        }

        public NotificationFailedException(string message)
            : base(message)
        {
        }

        public NotificationFailedException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class MoveObjectFailedException : Exception
    {
        public MoveObjectFailedException()
            : base()
        {
        }

        public MoveObjectFailedException(string message)
            : base(message)
        {
        }

        public MoveObjectFailedException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class InvalidLicenseException : StopApplicationException
    {
        public InvalidLicenseException()
            : base()
        {
        }

        public InvalidLicenseException(string message)
            : base(message)
        {
        }

        public InvalidLicenseException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class InvalidDatabaseConnectionException : StopApplicationException
    {
        public InvalidDatabaseConnectionException()
            : base()
        {
        }

        public InvalidDatabaseConnectionException(string message)
            : base(message)
        {
        }

        public InvalidDatabaseConnectionException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    /// <summary>
    /// Derives from Exception rather than StopApplicationException, so catch blocks aimed at
    /// StopApplicationException let it pass, unlike InvalidDatabaseConnectionException.
    /// </summary>
    [Serializable]
    public class FailedDatabaseConnectionException : Exception
    {
        public FailedDatabaseConnectionException()
            : base()
        {
        }

        public FailedDatabaseConnectionException(string message)
            : base(message)
        {
        }

        public FailedDatabaseConnectionException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }


    [Serializable]
    public class InvalidAccountException : StopApplicationException
    {
        public InvalidAccountException()
            : base()
        {
        }

        public InvalidAccountException(string message)
            : base(message)
        {
        }

        public InvalidAccountException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    /// <summary>
    /// Joins the StopApplicationException group, like the license, invalid-connection and account
    /// types.
    /// </summary>
    [Serializable]
    public class OutOfVolumeException : StopApplicationException
    {
        public OutOfVolumeException()
            : base()
        {
        }

        public OutOfVolumeException(string message)
            : base(message)
        {
        }

        public OutOfVolumeException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class UpdateDbException : Exception
    {
        public UpdateDbException()
            : base()
        {
        }

        public UpdateDbException(string message)
            : base(message)
        {
        }

        public UpdateDbException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class InvalidTriggerException : Exception
    {
        public InvalidTriggerException()
            : base()
        {
        }

        public InvalidTriggerException(string message)
            : base(message)
        {
        }

        public InvalidTriggerException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    /// <summary>
    /// This type and the three below have no parameterless constructor, so each throw site must
    /// supply a message.
    /// </summary>
    [Serializable]
    public class TempFolderCreateException : Exception
    {
        public TempFolderCreateException(string message)
            : base(message)
        {
        }

        public TempFolderCreateException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class TempFolderDeleteException : Exception
    {
        public TempFolderDeleteException(string message)
            : base(message)
        {
        }

        public TempFolderDeleteException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    [Serializable]
    public class SettingsAlreadyExistException : Exception
    {
        public SettingsAlreadyExistException(string message)
            : base(message)
        {
        }

        public SettingsAlreadyExistException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

    /// <summary>
    /// Derives from plain Exception, so a StopApplicationException handler does not catch it,
    /// although InvalidLicenseException is caught there.
    /// </summary>
    [Serializable]
    public class MergeLicenseException : Exception
    {
        public MergeLicenseException(string message)
            : base(message)
        {
        }

        public MergeLicenseException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }

}
