/*
 * Maps each of the three operation-result enums onto one shared integer result space by adding an
 * offset looked up from the enum's runtime type, while zero always stays zero; for example a
 * DeviceServiceOperationResult whose value is 5 becomes 5 + -100 = -95.
 */
using System;
using System.Collections.Generic;

namespace ObsaRio.ELLEVIOEnums
{
    public static class SdkOperationResultConverter
    {
        /// <summary>
        /// Offset per enum type; converting a type without an entry here would throw
        /// KeyNotFoundException at the lookup.
        /// </summary>
        private static readonly Dictionary<Type, int> CategoryMap = new Dictionary<Type, int>
        {
            { typeof(GeneralOperationResult),       0    },
            { typeof(DeviceServiceOperationResult), -100 },
            { typeof(DataServerOperationResult),    -200 }
        };

        public static int ToSdkOperationResult(this GeneralOperationResult dsResult)
        {
            // Zero maps straight to zero, so the shared zero code is the same for every category.
            return (int)dsResult == 0
                ? 0
                : (int)dsResult + CategoryMap[dsResult.GetType()];
        }

        public static int ToSdkOperationResult(this DeviceServiceOperationResult dsResult)
        {
            return (int)dsResult == 0
                ? 0
                : (int)dsResult + CategoryMap[dsResult.GetType()];
        }

        public static int ToSdkOperationResult(this DataServerOperationResult dsResult)
        {
            return (int)dsResult == 0
                ? 0
                : (int)dsResult + CategoryMap[dsResult.GetType()];
        }
    }
}
