/*
 * Keeps an in-memory table of connected devices, keyed by vendor id, product id and normalized
 * MAC, and mirrors it to one file under the local application data folder. The single instance
 * loads the file once on creation: it reads text, decrypts it with StringCipher, base64-decodes it
 * and parses a custom binary layout. RecordConnectedDevice updates the table under _DataLock and
 * then requests a save. Saves run on background tasks; two interlocked flags let only one writer
 * run at a time and fold bursts of requests into as few writes as possible. Load and save failures
 * are logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenriVel;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio.ELLEVIODeviceStatistics
{
    /// <summary>
    /// One remembered device; LastSeenUtcTicks holds DateTime.UtcNow.Ticks from its latest
    /// sighting.
    /// </summary>
    internal class KnownDeviceRecord
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public string FWVersion { get; set; }
        public string MacAddress { get; set; }
        public long LastSeenUtcTicks { get; set; }
    }

    internal class DeviceStatisticsService : IDeviceStatisticsService
    {
        /// <summary>
        /// Connections reporting this product id are ignored by RecordConnectedDevice and never
        /// stored.
        /// </summary>
        private const int DfuProductId = 0xFFFF;
        private const string CompanyAppDataFolder = "PRIROVIK";
        private const string ProductAppDataFolder = "ObsaRio";
        private const string StatisticsFilePassword = "<statistics-file-password>";
        /// <summary>
        /// Written with an Int32 length prefix at the start of every serialized payload; on load, a
        /// payload whose header bytes differ is discarded.
        /// </summary>
        private static readonly byte[] FileHeader = Encoding.ASCII.GetBytes("GNAKD1");
        /// <summary>
        /// Created lazily by Instance with double-checked locking on _SyncLock, so the constructor,
        /// and with it the file load, runs once per process.
        /// </summary>
        private static DeviceStatisticsService _Instance;
        private static readonly object _SyncLock = new object();
        private readonly string _KnownDevicesFilePath;
        private readonly object _DataLock = new object();
        /// <summary>
        /// Keys come from BuildKey, so one device can appear under a VID/PID-only key (empty MAC)
        /// or under a VID/PID/MAC key.
        /// </summary>
        private readonly Dictionary<string, KnownDeviceRecord> _KnownDevices = new Dictionary<string, KnownDeviceRecord>();
        /// <summary>
        /// Set to 1 while a PersistLoop is writing; changed only through Interlocked so concurrent
        /// tasks see one owner.
        /// </summary>
        private int _PersistInProgress;
        /// <summary>
        /// Set to 1 by each save request and cleared by PersistLoop just before it takes a
        /// snapshot.
        /// </summary>
        private int _PersistPending;

        /// <summary>
        /// Loads synchronously, so the first access to Instance pays for the file read and
        /// decryption.
        /// </summary>
        private DeviceStatisticsService()
        {
            string rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyAppDataFolder, ProductAppDataFolder);
            _KnownDevicesFilePath = Path.Combine(rootFolder, "known-devices.bin");

            LoadFromFile();
        }

        internal static IDeviceStatisticsService Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_SyncLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new DeviceStatisticsService();
                        }
                    }
                }
                return _Instance;
            }
        }

        /// <summary>
        /// Inserts or refreshes a device and always requests a save afterwards, unless the product
        /// id is DfuProductId.
        /// </summary>
        public void RecordConnectedDevice(int vendorId, int productId, string fwVersion, string macAddress)
        {
            if (productId == DfuProductId)
            {
                return;
            }

            lock (_DataLock)
            {
                // Normalizing before building the key makes "aa:bb" and " AA:BB " map to the same
                // entry.
                string normalizedMac = NormalizeMacAddress(macAddress);
                string key = BuildKey(vendorId, productId, normalizedMac);

                if (!_KnownDevices.TryGetValue(key, out KnownDeviceRecord record))
                {
                    // A new record keeps fwVersion as given, even if it is null or blank.
                    record = new KnownDeviceRecord
                    {
                        VendorId = vendorId,
                        ProductId = productId,
                        MacAddress = normalizedMac,
                        FWVersion = fwVersion,
                        LastSeenUtcTicks = DateTime.UtcNow.Ticks
                    };
                    _KnownDevices[key] = record;
                    // Once a device is known with a MAC, a prior VID/PID-only entry for it is
                    // dropped so the same device isn't listed twice.
                    if (!string.IsNullOrEmpty(normalizedMac))
                    {
                        string pidOnlyKey = BuildKey(vendorId, productId, string.Empty);
                        _KnownDevices.Remove(pidOnlyKey); // Remove VID-PID-only entry if it exists
                    }

                }
                else
                {
                    // Blank values never overwrite stored ones, so a reconnect that can't report
                    // firmware or MAC keeps the earlier data.
                    if (!string.IsNullOrWhiteSpace(fwVersion))
                    {
                        record.FWVersion = fwVersion;
                    }
                    if (!string.IsNullOrWhiteSpace(normalizedMac))
                    {
                        record.MacAddress = normalizedMac;
                    }
                    record.LastSeenUtcTicks = DateTime.UtcNow.Ticks;
                }

                // Repeats the cleanup for the update path; for a non-empty MAC the keys always
                // differ, so the check only guards the equal case.
                if (!string.IsNullOrEmpty(normalizedMac))
                {
                    string pidOnlyKey = BuildKey(vendorId, productId, string.Empty);
                    if (!string.Equals(pidOnlyKey, key, StringComparison.Ordinal))
                    {
                        _KnownDevices.Remove(pidOnlyKey); // Remove VID-PID-only entry if it exists
                    }
                }
            }
            // Called after the lock is released; the save takes its own snapshot under the lock
            // later.
            RequestPersist();
        }

        /// <summary>
        /// X4 pads to at least four hex digits, e.g. vendor 4660, product 10, MAC "AA:BB" gives
        /// "1234|000A|AA:BB"; a null MAC gives "1234|000A|".
        /// </summary>
        private static string BuildKey(int vendorId, int productId, string macAddress)
        {
            return $"{vendorId:X4}|{productId:X4}|{(macAddress ?? string.Empty)}";
        }

        /// <summary>
        /// Null or whitespace becomes an empty string, so blank MACs always produce the
        /// VID/PID-only key.
        /// </summary>
        private static string NormalizeMacAddress(string macAddress)
        {
            if (string.IsNullOrWhiteSpace(macAddress))
            {
                return string.Empty;
            }

            return macAddress.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Missing or blank files leave the table empty; a failed decrypt, bad header or parse
        /// error is logged or ignored and leaves it as it was.
        /// </summary>
        private void LoadFromFile()
        {
            try
            {
                if (!File.Exists(_KnownDevicesFilePath))
                {
                    return;
                }
                string rawContent = File.ReadAllText(_KnownDevicesFilePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(rawContent))
                {
                    return;
                }

                // An empty decrypt result is treated as failure and the load stops there.
                string decryptedBase64 = StringCipher.Decrypt(rawContent, StatisticsFilePassword);
                if (string.IsNullOrWhiteSpace(decryptedBase64))
                {
                    LogWriter.Error($"Failed to decrypt [{_KnownDevicesFilePath}].");
                    return;
                }

                byte[] payload = Convert.FromBase64String(decryptedBase64);
                IReadOnlyCollection<KnownDeviceRecord> knownDeviceRecords = DeserializeRecords(payload);
                if (knownDeviceRecords == null)
                {
                    return;
                }

                lock (_DataLock)
                {
                    // Loaded records fully replace the table contents.
                    _KnownDevices.Clear();
                    foreach (KnownDeviceRecord record in knownDeviceRecords)
                    {
                        // Records are re-keyed with normalized MACs; if two records map to the
                        // same key, the later one in the file wins.
                        string key = BuildKey(record.VendorId, record.ProductId, NormalizeMacAddress(record.MacAddress));
                        _KnownDevices[key] = record;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error($"Exception caught while loading known devices cache.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
        }

        /// <summary>
        /// Every call schedules a task, but the pending flag lets one running loop cover many
        /// calls, and extra tasks return at once.
        /// </summary>
        private void RequestPersist()
        {
            Interlocked.Exchange(ref _PersistPending, 1);
            Task.Run(() => PersistLoop());
        }

        /// <summary>
        /// Only the task that flips _PersistInProgress from 0 to 1 writes; others exit immediately.
        /// </summary>
        private void PersistLoop()
        {
            if (Interlocked.Exchange(ref _PersistInProgress, 1) == 1)
            {
                return;
            }

            try
            {
                // Clearing the flag before the snapshot means a change made during the write sets
                // it again and causes one more pass.
                while (Interlocked.Exchange(ref _PersistPending, 0) == 1)
                {
                    KnownDeviceRecord[] snapshot;
                    // The array copy is taken under the lock so serialization and file I/O run
                    // without blocking RecordConnectedDevice.
                    lock (_DataLock)
                    {
                        snapshot = _KnownDevices.Values.ToArray();
                    }

                    PersistSnapshot(snapshot);
                }
            }
            catch (Exception e)
            {
                LogWriter.Error($"Exception caught while persisting known devices cache.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            finally
            {
                // A request that set the pending flag after the while check, but whose task found
                // the writer still busy, would otherwise go unsaved, so a new loop is started
                // here.
                Interlocked.Exchange(ref _PersistInProgress, 0);
                if (Interlocked.CompareExchange(ref _PersistPending, 0, 0) == 1)
                {
                    Task.Run(() => PersistLoop());
                }
            }
        }

        /// <summary>
        /// Creates the folder if needed, then writes the whole table as encrypted base64 text,
        /// replacing the file.
        /// </summary>
        private void PersistSnapshot(IReadOnlyCollection<KnownDeviceRecord> snapshot)
        {
            string directory = Path.GetDirectoryName(_KnownDevicesFilePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            Directory.CreateDirectory(directory);

            byte[] payload = SerializeRecords(snapshot);
            string base64Payload = Convert.ToBase64String(payload);
            string encryptedContent = StringCipher.Encrypt(base64Payload, StatisticsFilePassword);
            File.WriteAllText(_KnownDevicesFilePath, encryptedContent, Encoding.UTF8);
        }

        /// <summary>
        /// Layout: Int32 header length, header bytes, Int32 record count, then per record: Int32
        /// vendor, Int32 product, bool plus length-prefixed string for firmware, the same for MAC,
        /// and Int64 ticks.
        /// </summary>
        private static byte[] SerializeRecords(IReadOnlyCollection<KnownDeviceRecord> records)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FileHeader.Length);
                writer.Write(FileHeader);
                writer.Write(records.Count);

                foreach (KnownDeviceRecord record in records)
                {
                    writer.Write(record.VendorId);
                    writer.Write(record.ProductId);
                    // Null or whitespace values are written as absent and come back as null, so
                    // blank firmware text isn't preserved.
                    writer.Write(!string.IsNullOrWhiteSpace(record.FWVersion));
                    if (!string.IsNullOrWhiteSpace(record.FWVersion))
                    {
                        writer.Write(record.FWVersion);
                    }

                    writer.Write(!string.IsNullOrWhiteSpace(record.MacAddress));
                    if (!string.IsNullOrWhiteSpace(record.MacAddress))
                    {
                        writer.Write(record.MacAddress);
                    }

                    writer.Write(record.LastSeenUtcTicks);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads the layout written by SerializeRecords; a truncated payload throws from the reader
        /// and is caught by LoadFromFile.
        /// </summary>
        private static IReadOnlyCollection<KnownDeviceRecord> DeserializeRecords(byte[] payload)
        {
            if (payload == null || payload.Length == 0)
            {
                return Array.Empty<KnownDeviceRecord>();
            }

            using (MemoryStream stream = new MemoryStream(payload))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                int fileHeaderLength = reader.ReadInt32();
                // A zero or negative header length gives an empty result without a warning.
                if (fileHeaderLength <= 0)
                {
                    return Array.Empty<KnownDeviceRecord>();
                }

                byte[] fileHeader = reader.ReadBytes(fileHeaderLength);
                if (!fileHeader.SequenceEqual(FileHeader))
                {
                    LogWriter.Warn("Known devices cache has unexpected header. Starting with empty cache.");
                    return Array.Empty<KnownDeviceRecord>();
                }

                int recordCount = reader.ReadInt32();
                // Math.Max only keeps the list capacity valid; with a negative count the loop runs
                // zero times.
                List<KnownDeviceRecord> result = new List<KnownDeviceRecord>(Math.Max(recordCount, 0));

                for (int i = 0; i < recordCount; i++)
                {
                    int vendorId = reader.ReadInt32();
                    int productId = reader.ReadInt32();
                    string fwVersion = reader.ReadBoolean() ? reader.ReadString() : null;
                    string macAddress = reader.ReadBoolean() ? reader.ReadString() : null;
                    long lastSeen = reader.ReadInt64();

                    result.Add(new KnownDeviceRecord
                    {
                        VendorId = vendorId,
                        ProductId = productId,
                        FWVersion = fwVersion,
                        MacAddress = NormalizeMacAddress(macAddress),
                        LastSeenUtcTicks = lastSeen
                    });
                }

                return result;
            }
        }

        /// <summary>
        /// Returns copies of the records, taken under _DataLock.
        /// </summary>
        public IEnumerable<KnownDeviceRecord> GetKnownDevicesList()
        {
            lock (_DataLock)
            {
                return _KnownDevices.Values.Select(r => new KnownDeviceRecord
                {
                    VendorId = r.VendorId,
                    ProductId = r.ProductId,
                    FWVersion = r.FWVersion,
                    MacAddress = r.MacAddress,
                    LastSeenUtcTicks = r.LastSeenUtcTicks
                }).ToList();
            }
        }
    }
}
