/*
 * Keeps a queue of user acknowledgements on disk and delivers them to a consent endpoint from one
 * background loop. The singleton constructor loads any queued items from an encrypted file and
 * starts the loop. Each new acknowledgement is added to the list, written to the file, and the
 * loop is woken through a semaphore. The loop takes the oldest due item, posts it without holding
 * the lock, then removes it or schedules a retry and rewrites the file. The list, the started flag
 * and the file writes are all guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenriVel;
using Updater.Common.DirectClientConnectionServiceReference;
using Updater.Common.ServerInteraction.WebProxy;
using ELLEVIOUtils;
using ObsaRio;

namespace Updater.Common.NotificationCenter
{
    /// <summary>
    /// Process-wide singleton: the constructor is private, so callers reach it through Instance.
    /// </summary>
    public class UserAcknowledgementService
    {
        /// <summary>
        /// AcknowledgeBeta sends this as the notification id, with BetaAgreementUrl in the link
        /// field instead of a document URL.
        /// </summary>
        private const string BetaAgreementUuid = "2fc6472f-2c2d-46e4-aa0c-43c964e08622";
        private const string BetaAgreementUrl = "BETA";
        private const string CompanyAppDataFolder = "EXAMPLE_VENDOR_INC";
        private const string ProductAppDataFolder = "Example Device Tool";
        /// <summary>
        /// Key passed to StringCipher both when reading and when writing the cache. Changing it
        /// makes an existing cache unreadable, and its queued items are not loaded.
        /// </summary>
        private const string AcknowledgementsFilePassword = "<acknowledgements-file-password>";

        private const string ApiUrl = "https://notifications.example/api/v1/consent";

        /// <summary>
        /// Written with a length prefix at the start of the decrypted payload. On load, any
        /// mismatch stops loading and no items are queued.
        /// </summary>
        private static readonly byte[] FileHeader = Encoding.ASCII.GetBytes("BPACK1");

        /// <summary>
        /// The delay before a retry depends on earlier failures. The first failure waits 1 minute,
        /// the second 5, and so on. The fifth and later failures all wait 1 hour, because the index
        /// is clamped to the last entry.
        /// </summary>
        private static readonly TimeSpan[] RetryIntervals =
        {
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1)
        };

        private static UserAcknowledgementService _instance;
        private static readonly object InstanceLock = new object();

        private readonly object _dataLock = new object();
        private readonly List<PendingAcknowledgement> _pendingAcknowledgements = new List<PendingAcknowledgement>();
        /// <summary>
        /// Starts at zero and is released to wake the worker. SignalWorker keeps its count at most
        /// one, so several signals collapse into one extra scan.
        /// </summary>
        private readonly SemaphoreSlim _workSignal = new SemaphoreSlim(0);
        private readonly string _filePath;
        /// <summary>
        /// Read and set under _dataLock so only one processing loop is ever started.
        /// </summary>
        private bool _workerStarted;

        private UserAcknowledgementService()
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CompanyAppDataFolder,
                ProductAppDataFolder);
            _filePath = System.IO.Path.Combine(folder, "user-acknowledgements.bin");

            // Loading runs before the worker starts, so the first scan already sees the persisted
            // items. No lock is taken here because _instance is not yet assigned and no other
            // thread can reach the list.
            LoadAcknowledgements();
            StartWorker();
        }

        public static UserAcknowledgementService Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that raced past the outer one from both constructing it.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UserAcknowledgementService();
                        }
                    }
                }

                return _instance;
            }
        }

        private void StartWorker()
        {
            lock (_dataLock)
            {
                if (_workerStarted)
                {
                    return;
                }

                _workerStarted = true;
                // Runs the loop on the thread pool without awaiting it. It loops forever, so this
                // task is never joined.
                Task.Run(ProcessAcknowledgementsAsync);
            }

            // Leaves a pending release, so the loop's first wait returns at once and it scans
            // again.
            SignalWorker();
        }

        public void AcknowledgeBeta()
        {
            RecordAcknowledgement(BetaAgreementUrl, BetaAgreementUuid);
        }

        public void AcknowledgeNotification(NotificationItemAction notificationAction)
        {
            if (notificationAction == null)
            {
                return;
            }
            // May be null, in which case RecordAcknowledgement logs and skips the record.
            var documentLink = TryResolveLegalNotificationDocumentUrl(notificationAction);
            RecordAcknowledgement(documentLink, notificationAction.NotificationUuid);
        }

        /// <summary>
        /// Uses the action's own Value if it is not blank. Otherwise it finds the notification with
        /// the same uuid in NotificationsService and returns the Value of its first "link" action
        /// (case-insensitive type) whose value is not blank. It returns null if none is found.
        /// </summary>
        private string TryResolveLegalNotificationDocumentUrl(NotificationItemAction notificationAction)
        {
            var url = notificationAction.Value;
            if (!string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
            var legalNotification = NotificationsService.Instance.Notifications.FirstOrDefault(n => n.NotificationUuid == notificationAction.NotificationUuid);
            var actions = legalNotification?.Actions;
            return actions?.FirstOrDefault(action => 
                string.Equals(action.Type, "link", StringComparison.OrdinalIgnoreCase) && 
                !string.IsNullOrWhiteSpace(action.Value))?.Value;
        }

        private void RecordAcknowledgement(string documentLink, string notificationId)
        {
            // Both fields are needed to build the request, so an incomplete record is dropped
            // rather than queued.
            if (string.IsNullOrWhiteSpace(documentLink) || string.IsNullOrWhiteSpace(notificationId))
            {
                RenriVel.LogWriter.Trace("Skipped recording user acknowledgement: " +
                                       $"documentLink = {documentLink}, notificationId = {notificationId}");
                return;
            }

            // Does nothing after the first call because of the _workerStarted flag.
            StartWorker();

            // NextAttemptAt is set to now so the item is due at once. AttemptCount starts at zero,
            // so its first failure waits 1 minute.
            var acknowledgement = new PendingAcknowledgement
                                  {
                                      AcknowledgedAt = DateTimeOffset.UtcNow,
                                      DocumentLink = documentLink,
                                      NotificationId = notificationId,
                                      NextAttemptAt = DateTimeOffset.UtcNow
                                  };

            // Adding and persisting under one lock keeps the list and the file in step. If the
            // write throws, the item is removed again, so the acknowledgement is only logged. The
            // return also skips waking the worker.
            lock (_dataLock)
            {
                _pendingAcknowledgements.Add(acknowledgement);
                try
                {
                    PersistAcknowledgements();
                }
                catch (Exception ex)
                {
                    _pendingAcknowledgements.Remove(acknowledgement);
                    RenriVel.LogWriter.Error("Exception caught while persisting user acknowledgement.");
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                    return;
                }
            }

            SignalWorker();
        }

        /// <summary>
        /// Payload layout: Int32 header length, header bytes, Int32 item count, then for each item
        /// the acknowledged ticks, link, id, Int32 attempt count and next-attempt ticks. Any
        /// exception clears what was read so far, so a partly read file queues nothing.
        /// </summary>
        private void LoadAcknowledgements()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return;
                }

                var encryptedText = File.ReadAllText(_filePath, Encoding.UTF8);
                var decryptedText = StringCipher.Decrypt(encryptedText, AcknowledgementsFilePassword);
                // An empty decrypt result is treated as failure. The list stays empty, and the
                // file is overwritten on the next persist.
                if (string.IsNullOrWhiteSpace(decryptedText))
                {
                    RenriVel.LogWriter.Error($"Failed to decrypt [{_filePath}].");
                    return;
                }

                // The decrypted text is Base64 of the binary payload that
                // SerializeAcknowledgements produces.
                var bytes = Convert.FromBase64String(decryptedText);
                using (var memoryStream = new MemoryStream(bytes))
                using (var reader = new BinaryReader(memoryStream, Encoding.UTF8))
                {
                    var headerLength = reader.ReadInt32();
                    var header = reader.ReadBytes(headerLength);
                    if (!header.SequenceEqual(FileHeader))
                    {
                        RenriVel.LogWriter.Warn("User acknowledgements cache has an unexpected header.");
                        return;
                    }

                    var count = reader.ReadInt32();
                    // A negative count would make the loop below skip silently, so it is thrown
                    // instead and handled by the catch.
                    if (count < 0)
                    {
                        throw new InvalidDataException("User acknowledgements cache contains a negative item count.");
                    }

                    for (var i = 0; i < count; i++)
                    {
                        // Ticks were written from UtcDateTime, so they are rebuilt with a zero
                        // offset.
                        var acknowledgedAt = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                        var documentLink = reader.ReadString();
                        var notificationId = reader.ReadString();
                        var attemptCount = reader.ReadInt32();
                        var nextAttemptAt = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);

                        if (attemptCount < 0)
                        {
                            throw new InvalidDataException("User acknowledgements cache contains a negative retry count.");
                        }

                        _pendingAcknowledgements.Add(new PendingAcknowledgement
                                                     {
                                                         AcknowledgedAt = acknowledgedAt,
                                                         DocumentLink = documentLink,
                                                         NotificationId = notificationId,
                                                         AttemptCount = attemptCount,
                                                         NextAttemptAt = nextAttemptAt
                                                     });
                    }
                }
            }
            catch (Exception ex)
            {
                _pendingAcknowledgements.Clear();
                RenriVel.LogWriter.Error("Exception caught while loading user acknowledgements cache.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
            }
        }

        /// <summary>
        /// Each pass picks, under the lock, the oldest item whose NextAttemptAt has passed. With no
        /// due item it waits: with no timeout if the list is empty, or until the earliest
        /// NextAttemptAt otherwise. For example, if the only item is due in 3 minutes, it waits 3
        /// minutes unless a new acknowledgement signals first. Either way it loops and scans again.
        /// </summary>
        private async Task ProcessAcknowledgementsAsync()
        {
            while (true)
            {
                PendingAcknowledgement acknowledgement;
                TimeSpan delay;
                lock (_dataLock)
                {
                    var now = DateTimeOffset.UtcNow;
                    acknowledgement = _pendingAcknowledgements
                                      .Where(item => item.NextAttemptAt <= now)
                                      .OrderBy(item => item.AcknowledgedAt)
                                      .FirstOrDefault();

                    if (acknowledgement == null)
                    {
                        delay = _pendingAcknowledgements.Count == 0
                                    ? Timeout.InfiniteTimeSpan
                                    : _pendingAcknowledgements.Min(item => item.NextAttemptAt) - now;
                    }
                    else
                    {
                        delay = TimeSpan.Zero;
                    }
                }

                if (acknowledgement == null)
                {
                    if (delay == Timeout.InfiniteTimeSpan)
                    {
                        await _workSignal.WaitAsync().ConfigureAwait(false);
                    }
                    else if (delay > TimeSpan.Zero)
                    {
                        await _workSignal.WaitAsync(delay).ConfigureAwait(false);
                    }

                    // A zero or negative delay skips the wait and goes straight to a new scan.
                    continue;
                }

                // Sent outside the lock so a slow request does not block RecordAcknowledgement.
                var sent = SendAcknowledgement(acknowledgement);

                lock (_dataLock)
                {
                    // PendingAcknowledgement uses reference equality, so this checks that this
                    // exact object is still queued before updating it.
                    if (!_pendingAcknowledgements.Contains(acknowledgement))
                    {
                        continue;
                    }

                    if (sent)
                    {
                        _pendingAcknowledgements.Remove(acknowledgement);
                    }
                    else
                    {
                        // Example: AttemptCount 0 gives index 0, a 1-minute wait, and the count
                        // becomes 1. AttemptCount 7 is clamped to index 4, a 1-hour wait.
                        var retryIndex = Math.Min(acknowledgement.AttemptCount, RetryIntervals.Length - 1);
                        acknowledgement.AttemptCount++;
                        acknowledgement.NextAttemptAt = DateTimeOffset.UtcNow + RetryIntervals[retryIndex];
                    }

                    // A failed write is only logged. Memory keeps the change, while the file keeps
                    // the older state until the next successful persist.
                    try
                    {
                        PersistAcknowledgements();
                    }
                    catch (Exception ex)
                    {
                        RenriVel.LogWriter.Error("Exception caught while updating user acknowledgements cache.");
                        RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for a 2xx response. A null response, another status code or an
        /// exception returns false, which makes the worker schedule a retry.
        /// </summary>
        private bool SendAcknowledgement(PendingAcknowledgement acknowledgement)
        {
            try
            {
                var payload = new
                              {
                                  notification_uuid = acknowledgement.NotificationId,
                                  client_uuid = ELLEVIOUpdaterApi.Instance.ClientId.ToString(),
                                  dateTime = acknowledgement.AcknowledgedAt.UtcDateTime
                                                            .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                                  fileUrl = acknowledgement.DocumentLink
                              };

                var requestBody = JsonHelper.SerializeObject(payload);
                var response = WebProxyService.Instance.ProxyRequest(
                    ApiUrl,
                    "POST",
                    requestBody);

                if (response == null || response.ResponseCode < 200 || response.ResponseCode >= 300)
                {
                    RenriVel.LogWriter.Warn("Failed to send user acknowledgement. Response code: " +
                                          (response?.ResponseCode.ToString() ?? "no response") + ".");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught while sending user acknowledgement.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return false;
            }
        }

        /// <summary>
        /// Callers hold _dataLock. Errors propagate to them, and each caller decides whether to
        /// roll back or just log.
        /// </summary>
        private void PersistAcknowledgements()
        {
            var directory = System.IO.Path.GetDirectoryName(_filePath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("User acknowledgements cache directory is unavailable.");
            }

            Directory.CreateDirectory(directory);

            var bytes = SerializeAcknowledgements();
            var encryptedText = StringCipher.Encrypt(Convert.ToBase64String(bytes), AcknowledgementsFilePassword);
            var tempFilePath = _filePath + ".tmp";
            // The full content goes to a temporary file first. The real cache is then replaced in
            // one step, so a failed write does not leave it half-written.
            File.WriteAllText(tempFilePath, encryptedText, Encoding.UTF8);

            if (File.Exists(_filePath))
            {
                // Passing null as the backup path means no backup copy of the old file is kept.
                File.Replace(tempFilePath, _filePath, null);
            }
            else
            {
                File.Move(tempFilePath, _filePath);
            }
        }

        /// <summary>
        /// Field order and types must match what LoadAcknowledgements reads. BinaryWriter writes
        /// strings with a length prefix, which ReadString expects.
        /// </summary>
        private byte[] SerializeAcknowledgements()
        {
            using (var memoryStream = new MemoryStream())
            using (var writer = new BinaryWriter(memoryStream, Encoding.UTF8))
            {
                writer.Write(FileHeader.Length);
                writer.Write(FileHeader);
                writer.Write(_pendingAcknowledgements.Count);

                foreach (var acknowledgement in _pendingAcknowledgements)
                {
                    writer.Write(acknowledgement.AcknowledgedAt.UtcDateTime.Ticks);
                    writer.Write(acknowledgement.DocumentLink);
                    writer.Write(acknowledgement.NotificationId);
                    writer.Write(acknowledgement.AttemptCount);
                    writer.Write(acknowledgement.NextAttemptAt.UtcDateTime.Ticks);
                }

                writer.Flush();
                return memoryStream.ToArray();
            }
        }

        private void SignalWorker()
        {
            // Releasing only when the count is zero keeps it at one, so a burst of new records
            // causes one wake-up. The single scan still finds every due item.
            if (_workSignal.CurrentCount == 0)
            {
                _workSignal.Release();
            }
        }

        /// <summary>
        /// Mutable, because the worker updates AttemptCount and NextAttemptAt in place under
        /// _dataLock. Instances are matched by reference in Contains and Remove.
        /// </summary>
        private sealed class PendingAcknowledgement
        {
            public DateTimeOffset AcknowledgedAt { get; set; }
            public string DocumentLink { get; set; }
            public string NotificationId { get; set; }
            public int AttemptCount { get; set; }
            public DateTimeOffset NextAttemptAt { get; set; }
        }
    }
}
