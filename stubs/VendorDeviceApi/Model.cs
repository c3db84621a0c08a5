/*
 * STAND-IN for the vendor device API's value types, option type, enums and exceptions (not served
 * by any registry). Written from the members that CydaZo uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GNAudio.DeviceApis.ModelBase
{
    public struct Option<T>
    {
        private readonly T value;
        private readonly bool hasValue;

        internal Option(T value) { this.value = value; hasValue = true; }

        public bool TryGet(out T result) { result = value; return hasValue; }
        public T SomeOrDefault() => hasValue ? value : default;
        public T SomeOrThrow(Func<Exception> exception) => hasValue ? value : throw exception();
    }

    public static class Option
    {
        public static Option<T> Some<T>(T value) => new Option<T>(value);
        public static Option<T> None<T>() => default;
    }
}

namespace GNAudio.DeviceApis.DeviceAbstractions
{
    using GNAudio.DeviceApis.ModelBase;

    /// <summary>Compared by value, ignoring case.</summary>
    public abstract class TextId
    {
        protected TextId(string value) { Value = value; }
        public string Value { get; }
        public override string ToString() => Value;
        public override bool Equals(object obj) => obj is TextId other && other.GetType() == GetType() && string.Equals(other.Value, Value, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => Value.ToUpperInvariant().GetHashCode();
        public static bool operator ==(TextId a, TextId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(TextId a, TextId b) => !(a == b);
    }

    public sealed class SerialNumber : TextId
    {
        public SerialNumber(string value) : base(value) { }
        public static SerialNumber Parse(string value) => new SerialNumber(value);
    }

    public sealed class DeviceInstanceId : TextId
    {
        private DeviceInstanceId(string value) : base(value) { }
        public static Option<DeviceInstanceId> Parse(string value) =>
            string.IsNullOrWhiteSpace(value) ? Option.None<DeviceInstanceId>() : Option.Some(new DeviceInstanceId(value.Trim()));
    }

    public sealed class GnpAddress : TextId
    {
        public GnpAddress(string value) : base(value) { }
    }

    public sealed class ProductId : TextId
    {
        public ProductId(int value) : base(value.ToString()) { Number = value; }
        public int Number { get; }
    }

    public sealed class FirmwareVersion
    {
        public FirmwareVersion(Version version) { Version = version; }
        public Version Version { get; }
        public override string ToString() => Version.ToString();
    }
}

namespace GNAudio.DeviceApis.FwBuildVectorReader
{
    public class BuildVectorConfiguration
    {
        public BuildVectorConfiguration(int region, int languageCode, int tuneRegion)
        {
            Region = region;
            LanguageCode = languageCode;
            TuneRegion = tuneRegion;
        }

        public int Region { get; }
        public int LanguageCode { get; }
        public int TuneRegion { get; }
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate
{
    using GNAudio.DeviceApis.ModelBase;

    public enum FirmwareUpdateProtocolId { Gn, Gnp, Dfu }

    public enum PreconditionStatusCode
    {
        Success, NoUpdatesNeeded, CannotOpenFirmwareFile, InvalidBuildVector, BuildVectorFirmwareFileIsMissing,
        BuildVectorLanguageIsMissing, BuildVectorFileMissing, TargetMismatch, TargetMismatchInBuildVector, HeadsetNotDocked,
        RegionIsMissingInBuildVector, DfuLibNotAvailable, LanguageIsMissingInBuildVector, FirmwareUpdateFailed,
        HeadsetNotConnected, BatteryLevelTooLowForOtaUpdate, ChargingCaseBatteryLevelTooLow,
        GnProtocolUpdateMethodNotSupportedOnArm, TuneRegionIsMissingInBuildVector
    }

    public enum FirmwareUpdateProgressStatus
    {
        InProgress, Completed, Failed, HeadsetNotDocked, VerificationPreconditionsNotValidated,
        DeviceDidNotReturnToNormalModeAfterUpdate, UsbMassStorageDeviceNotDetected
    }

    public sealed class RegionId
    {
        public RegionId(int value) { Value = value; }
        public int Value { get; }
    }

    public sealed class LanguageId
    {
        public LanguageId(int value) { Value = value; }
        public int Value { get; }
    }

    public class ProtocolPreconditionStatus
    {
        public ProtocolPreconditionStatus(IEnumerable<PreconditionStatusCode> missingPreconditions)
        {
            MissingPreconditions = missingPreconditions.ToList();
        }

        public IReadOnlyList<PreconditionStatusCode> MissingPreconditions { get; }
    }

    public class FirmwareUpdaterCreationResult
    {
        public FirmwareUpdaterCreationResult(Option<IFirmwareUpdater> firmwareUpdater, ProtocolPreconditionStatus preconditionStatus)
        {
            FirmwareUpdater = firmwareUpdater;
            PreconditionStatus = preconditionStatus;
        }

        public Option<IFirmwareUpdater> FirmwareUpdater { get; }
        public ProtocolPreconditionStatus PreconditionStatus { get; }
    }

    public class NoMatchingDeviceException : Exception { public NoMatchingDeviceException() : base("No matching device is attached") { } }
    public class AmbiguousDeviceIdentificationException : Exception { public AmbiguousDeviceIdentificationException() : base("More than one device matches") { } }
    public class DeviceMatchingException : Exception { }
    public class FirmwareUpdateProtocolException : Exception { public FirmwareUpdateProtocolException(string message) : base(message) { } }
    public class UnknownFirmwareUpdateProtocolException : Exception { public UnknownFirmwareUpdateProtocolException() : base("Unknown firmware update protocol") { } }
    public class UpdateProtocolNotSupportedOnConnectionException : Exception { }
    public class DowngradeNotAllowedException : Exception { }
    public class OtaNotSupportedException : Exception { }
    public class HeadsetNotConnectedException : Exception { }
    public class FirmwareUpdateNotSupportedOnArmException : Exception { public FirmwareUpdateNotSupportedOnArmException() : base("Firmware update is not supported on ARM") { } }
    public class CreateFirmwareUpdaterException : Exception { }
    public class DeviceManagementException : Exception { }
    public class FailedToStartUpdateException : Exception { }
    public class FirmwareUpdateFailedException : Exception { public FirmwareUpdateFailedException(string message) : base(message) { } }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Preconditions
{
    public class PreconditionNotSatisfiedException : Exception
    {
        public PreconditionNotSatisfiedException(PreconditionStatusCode missingPrecondition) : base("Precondition not satisfied: " + missingPrecondition)
        {
            MissingPrecondition = missingPrecondition;
        }

        public PreconditionStatusCode MissingPrecondition { get; }
    }
}

namespace GNAudio.FirmwareUpdate.DeviceFirmwareUpdateInfo
{
    public class DeviceInfoNotFoundException : Exception { }
    public class DeviceInfoFormatException : Exception { }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade
{
    /// <summary>
    /// Two callers name the same states differently (Copying/Updating/Complete and
    /// Starting/InProgress/Done), so those names share their values.
    /// </summary>
    public enum ProgressState
    {
        Starting, Copying = Starting, InProgress, Updating = InProgress, Done, Complete = Done, Failed, NoUpdatesNeeded
    }

    public interface IProgressMonitor
    {
        void ProgressChanged(int percentage, ProgressState state);
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.Constraints
{
    public interface IFirmwareConstraintsConfiguration
    {
        string FwVersionConstraintsXmlFilename { get; }
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.FirmwareUpdateInfo
{
    public interface IDeviceInfoConfiguration
    {
        string DeviceInfoXmlFilename { get; }
    }
}

namespace GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation
{
    public class CannotOpenFirmwareFileException : Exception { public CannotOpenFirmwareFileException(string message) : base(message) { } }
    public class InvalidBuildVectorException : Exception { }
    public class FirmwareUpdateNotSupportedForDeviceException : Exception { }
    public class FirmwareUpdateNotSupportedInThisVersionException : Exception { }
    public class RegionNotFoundInBuildVectorException : Exception { }
    public class LanguageNotFoundInBuildVectorException : Exception { }
    public class TargetMismatchException : Exception { }
}
