/*
 * Turns the three operation-result enums into one shared integer code. Each overload returns the
 * success value cast unchanged. Any other value gets a fixed per-enum offset from CategoryMap, so
 * a non-success value that casts to 3 becomes 3 for GeneralOperationResult, -97 for
 * DeviceServiceOperationResult and -197 for DataServerOperationResult.
 */
using System;
using System.Collections.Generic;
using ObsaRio.ELLEVIOEnums;

namespace ObsaRio.ELLEVIOEnums
{
    public static class SdkOperationResultConverter
    {
        /// <summary>
        /// Keyed by enum type; GetType on an enum value returns its declared enum type, so each
        /// overload's lookup always finds its own entry.
        /// </summary>
        private static readonly Dictionary<Type, int> CategoryMap = new Dictionary<Type, int>
        {
            { typeof(GeneralOperationResult), 0 },
            { typeof(DeviceServiceOperationResult), -100 },
            { typeof(DataServerOperationResult), -200 }
        };

        public static int ToSdkOperationResult(this GeneralOperationResult dsResult)
        {
            if (dsResult == GeneralOperationResult.Success)
            {
                return (int)GeneralOperationResult.Success;
            }
            // The offset is added to the raw cast value, so the result is only distinct across
            // categories while each enum's values stay within a 100-wide band.
            return (int)dsResult + CategoryMap[dsResult.GetType()];
        }
        public static int ToSdkOperationResult(this DeviceServiceOperationResult dsResult)
        {
            if (dsResult == DeviceServiceOperationResult.Success)
            {
                return (int)DeviceServiceOperationResult.Success;
            }
            return (int)dsResult + CategoryMap[dsResult.GetType()];
        }

        public static int ToSdkOperationResult(this DataServerOperationResult dsResult)
        {
            if (dsResult == DataServerOperationResult.Success)
            {
                return (int)DataServerOperationResult.Success;
            }
            return (int)dsResult + CategoryMap[dsResult.GetType()];
        }
    }
}
