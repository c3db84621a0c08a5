/*
 * Runs one firmware update on a matched device from start to finish. It reads the device's name,
 * serial number and version, unless the device is a recoverable one. It then validates the build
 * vector, refuses the Gn protocol on ARM, creates an updater through the factory and applies the
 * configuration to it. Next it checks the updater's own preconditions, runs the update with
 * progress reporting, and finally runs the post-update actions, whose result becomes the exit
 * code. Failures are thrown as typed exceptions, which ExitCodeExceptionMapping turns into exit
 * codes. The updater is disposed on every path once it has been created.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching.Usb;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation;
using GNAudio.DeviceApis.FirmwareUpdate.Preconditions;
using CydaZo.Devices;
using CydaZo.Helpers;
using CydaZo.FirmwareUpdate;
using CydaZo.FirmwareUpdate.PostUpdateActions;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GNAudio.DeviceApis.FwBuildVectorReader;
using CydaZo.Configuration;
using Microsoft.Extensions.Logging;

namespace CydaZo
{
    public sealed class FwuManager : IFirmwareUpdaterProcess
    {
        private readonly ILogger logger;
        private readonly FwuConfiguration fwuConfiguration;
        private readonly IEnvironmentInfo environmentInfo;
        private readonly IProgressMonitor progressMonitor;
        private readonly IFirmwareUpdaterFactoryWrapper firmwareUpdaterFactory;
        private readonly IPostUpdateActionFactory postUpdateActionFactory;
        private readonly IBuildVectorValidator buildVectorValidator;

        public FwuManager(ILogger logger, FwuConfiguration fwuConfiguration, IBuildVectorValidator buildVectorValidator, IEnvironmentInfo environmentInfo, IProgressMonitor progressMonitor, IFirmwareUpdaterFactoryWrapper firmwareUpdaterFactory, IPostUpdateActionFactory postUpdateActionFactory)
        {
            this.logger = logger;
            this.fwuConfiguration = fwuConfiguration;
            this.buildVectorValidator = buildVectorValidator;
            this.environmentInfo = environmentInfo;
            this.progressMonitor = progressMonitor;
            this.firmwareUpdaterFactory = firmwareUpdaterFactory;
            this.postUpdateActionFactory = postUpdateActionFactory;
        }

        /// <summary>
        /// A snapshot of the device taken before the update starts, so the log can show the version
        /// the device is updated from.
        /// </summary>
        private class DeviceInfo
        {
            public DeviceInfo(string name, SerialNumber serialNumber, FirmwareVersion firmwareVersion)
            {
                Name = name;
                SerialNumber = serialNumber;
                FirmwareVersion = firmwareVersion;
            }

            public string Name { get; }
            public SerialNumber SerialNumber { get; }
            public FirmwareVersion FirmwareVersion { get; }
        }

        /// <summary>
        /// Order matters: device details are read before the updater is created, so the starting
        /// version is the one the device has before anything is changed. Once
        /// ValidatePreconditionsAndGetFirmwareUpdater returns, the using block owns the updater and
        /// disposes it even when the post-update actions or the update throw.
        /// </summary>
        public async Task<ExitCode> PerformUpgradeAsync(MatchingDevice device)
        {
            if (device == null)
            {
                throw new NoMatchingDeviceException();
            }

            var deviceInfo = await GetDeviceDetails(device);
            var fwUpdater = await ValidatePreconditionsAndGetFirmwareUpdater(device);
            using (fwUpdater)
            {
                var postUpdateActions = await postUpdateActionFactory.GetPostUpdateActions(device);
                LogUpdateDetails(deviceInfo, fwUpdater, postUpdateActions);
                return await PerformFirmwareUpdate(fwUpdater, postUpdateActions);
            }
        }

        /// <summary>
        /// A null device means a recoverable device with no readable details, so the log says the
        /// device is being recovered and leaves out the name and serial number.
        /// </summary>
        private void LogUpdateDetails(DeviceInfo device, IFirmwareUpdater fwUpdater, PostUpdateActionCollection postUpdateActions)
        {
            var firmwareFileVersion = fwUpdater.FirmwareFileVersion;
            if (device == null)
            {
                logger.LogDebug($"Recovering device to version {firmwareFileVersion}");
            }
            else
            {
                logger.LogDebug($"Going to update from {device.FirmwareVersion} to {firmwareFileVersion}");
            }
            logger.LogDebug($"FW file: {fwuConfiguration.FirmwareFile}");
            if (device != null)
            {
                logger.LogDebug($"Device: {device.Name}");
                logger.LogDebug($"Serial Number: {device.SerialNumber}");
            }
            logger.LogDebug($"Selected Updater: {fwUpdater.GetType().Name}");
            var postUpdateActionText = string.Join(", ", postUpdateActions.Select(a => a.Name));
            logger.LogDebug($"Applicable post update actions: {postUpdateActionText}");
        }

        private async Task<DeviceInfo> GetDeviceDetails(MatchingDevice device)
        {
            // A device in recovery mode has no details that can be read, so null is returned, and
            // LogUpdateDetails treats that as a recovery.
            if (device is RecoverableMatchingDevice)
            {
                return null;
            }
            var name = await device.GetNameAsync();
            var serialNumber = device.SerialNumber;
            var firmwareVersion = await device.GetFirmwareVersionAsync();
            return new DeviceInfo(name, serialNumber, firmwareVersion);
        }

        private async Task<IFirmwareUpdater> ValidatePreconditionsAndGetFirmwareUpdater(MatchingDevice device)
        {
            await ValidateBuildVectorAgainstDevice(device);

            // The ARM refusal applies only when the device's primary protocol is Gn. Other
            // protocols go on to updater creation.
            if (device.PrimaryFirmwareUpdateProtocolId == FirmwareUpdateProtocolId.Gn && environmentInfo.IsArmProcessor)
            {
                throw new FirmwareUpdateNotSupportedOnArmException();
            }

            var creationResult = await GetFirmwareUpdaterAsync(device);
            // When the factory produces no updater, the first missing precondition is thrown so
            // that it can be mapped to an exit code. If the list is empty, FirstOrDefault gives
            // the enum's default value.
            var fwUpdater = creationResult.FirmwareUpdater.SomeOrDefault()
                ?? throw new PreconditionNotSatisfiedException(creationResult.PreconditionStatus.MissingPreconditions.FirstOrDefault());

            // Until this method returns, it owns the updater, so any failure while configuring or
            // checking preconditions disposes the updater before the exception is rethrown.
            try
            {
                SetFirmwareConfiguration(fwUpdater);
                // The updater's precondition check runs only after the configuration is applied,
                // since the language and region settings affect what it checks.
                var preconditionStatusCode = await fwUpdater.GetPreconditionStatusAsync();
                if (preconditionStatusCode != PreconditionStatusCode.Success)
                {
                    throw new PreconditionNotSatisfiedException(preconditionStatusCode);
                }
            }
            catch
            {
                fwUpdater.Dispose();
                throw;
            }

            return fwUpdater;
        }

        private async Task ValidateBuildVectorAgainstDevice(MatchingDevice device)
        {
            await buildVectorValidator.ValidateBuildVectorFileAsync(
                fwuConfiguration.FirmwareFile,
                device.TargetDevice,
                fwuConfiguration.FirmwareConfiguration.ToBuildVectorConfiguration());
        }

        private async Task<FirmwareUpdaterCreationResult> GetFirmwareUpdaterAsync(MatchingDevice device)
        {
            // With no protocol option, the factory picks the protocol. With one, the text has to
            // name a defined enum member. Enum.TryParse also accepts numeric strings such as "99",
            // so IsDefined rejects numbers that are not a member. By default the name match is
            // case-sensitive.
            if (string.IsNullOrEmpty(fwuConfiguration.Protocol))
            {
                return await firmwareUpdaterFactory.GetFirmwareUpdaterAsync(device, fwuConfiguration.FirmwareFile);
            }
            else if (Enum.TryParse(fwuConfiguration.Protocol, out FirmwareUpdateProtocolId protocol) && Enum.IsDefined(typeof(FirmwareUpdateProtocolId), protocol))
            {
                return await firmwareUpdaterFactory.GetFirmwareUpdaterAsync(device, fwuConfiguration.FirmwareFile, protocol);
            }
            else
            {
                throw new UnknownFirmwareUpdateProtocolException();
            }
        }

        private void SetFirmwareConfiguration(IFirmwareUpdater fwUpdater)
        {
            // Subtarget skipping and log-file creation are copied first, and then the language and
            // region values.
            fwUpdater.SkipSubtargetUpdateIfUpToDate = fwuConfiguration.SkipSubtargets;
            fwUpdater.CreateLogFile = fwuConfiguration.LogSettings.CreateLogFile;
            SetFirmwareConfiguration(fwUpdater, fwuConfiguration.FirmwareConfiguration);
        }

        private void SetFirmwareConfiguration(IFirmwareUpdater fwUpdater, FirmwareConfiguration configuration)
        {
            // A value of 0 or below counts as not given, and the updater keeps its own default.
            // For example, Region 0 with LanguageCode 3 sets only the language.
            if (configuration.Region > 0)
            {
                fwUpdater.LanguagePackRegion = new RegionId(configuration.Region);
            }

            if (configuration.LanguageCode > 0)
            {
                fwUpdater.LanguageCode = new LanguageId(configuration.LanguageCode);
            }

            if (configuration.TuneRegion > 0)
            {
                fwUpdater.TunePackRegion = new RegionId(configuration.TuneRegion);
            }
        }

        /// <summary>
        /// Post-update actions get the update result even when the update did not succeed, and
        /// their return value is used as the exit code, so they decide the final outcome.
        /// </summary>
        private async Task<ExitCode> PerformFirmwareUpdate(IFirmwareUpdater fwUpdater, PostUpdateActionCollection postUpdateActions)
        {
            var updateTimer = Stopwatch.StartNew();
            var fwUpdateResult = await StartFirmwareUpdate(fwUpdater, fwuConfiguration.TransferOnly);
            logger.LogDebug($"Main firmware updated completed. Running post update actions.");
            var exitCode = await postUpdateActions.Run(fwUpdateResult);
            logger.LogDebug($"Update completed after: {updateTimer.Elapsed}");
            return exitCode;
        }

        private async Task<FirmwareUpdateResult> StartFirmwareUpdate(IFirmwareUpdater fwUpdater, bool transferOnly)
        {
            var fwUpdateProcess = new FirmwareUpdateProcess(logger, fwUpdater, progressMonitor);
            return await fwUpdateProcess.RunAsync(transferOnly);
        }
    }
}
