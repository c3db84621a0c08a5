/*
 * Turns the command-line device identification settings into a DeviceQuery. Product ids and DFU
 * product ids are always added; the serial number and device instance id filters are added only
 * when set.
 */
using GNAudio.DeviceApis.DeviceAbstractions;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Matching;
using CydaZo.Configuration;
using System;
using System.Linq;

namespace CydaZo.Matching
{
    internal class CommandLineDeviceQueryProvider : IDeviceQueryProvider
    {
        private readonly DeviceIdentificationSettings settings;

        public CommandLineDeviceQueryProvider(DeviceIdentificationSettings settings)
        {
            this.settings = settings;
        }

        public DeviceQuery GetDeviceQuery()
        {
            var query = new DeviceQuery();

            query.WithProductIds(settings.ProductIds.Select(pid => new ProductId(pid)));
            query.WithDfuProductIds(settings.DfuProductIds.Select(pid => new ProductId(pid)));

            if (settings.SerialNumber is not null)
            {
                // Parsing happens on every call, so a malformed serial number setting surfaces
                // only when a query is requested.
                query.WithSerialNumber(SerialNumber.Parse(settings.SerialNumber));
            }

            if (settings.DeviceInstanceId is not null)
            {
                // An instance id that fails to parse throws ArgumentException, with the
                // DeviceInstanceId property name as its message.
                query.WithInstanceId(DeviceInstanceId.Parse(settings.DeviceInstanceId)
                    .SomeOrThrow(() => new ArgumentException(nameof(DeviceQuery.DeviceInstanceId))));
            }

            return query;
        }
    }
}
