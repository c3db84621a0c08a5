/*
 * Keeps one shared, observable list of notifications and a filtered, sorted view over it for the
 * UI. SDK batches arrive through the mediator, are checked against existing UUIDs, have their
 * images downloaded with limited concurrency, and are added on the UI dispatcher. Merges, image
 * fills and lifecycle changes call RequestPersist, which wakes a single background worker that
 * snapshots the list and writes it as an encrypted file. The same file is read back once when the
 * singleton is built, and NotificationsLoaded then completes. List work is marshalled to
 * Application.Current.Dispatcher, so the WPF application must exist before Instance is first read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Runtime.InteropServices;

using Ionic.Zip;

using Newtonsoft.Json;

using RenriVel;

using Updater.Common.Enums;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;

namespace Updater.Common.NotificationCenter
{
	public class NotificationsService : INotifyPropertyChanged
	{
		/// <summary>
		/// Folder segments under the local application data folder that hold the cache file.
		/// </summary>
		private const string CompanyAppDataFolder = "PRIROVIK";
		private const string ProductAppDataFolder = "ElbeTec Updater";

		private static NotificationsService _Instance;
		private static readonly object _SyncLock = new object();

		private readonly object _DataLock = new object();

		private ObservableCollection<NotificationItem> _notifications = new ObservableCollection<NotificationItem>();

		public ListCollectionView FilteredNotificationsView { get; }

		/// <summary>
		/// Starts at zero, so the worker sleeps until RequestPersist releases it.
		/// </summary>
		private readonly SemaphoreSlim _persistSignal = new SemaphoreSlim(0);
		/// <summary>
		/// Magic bytes written after a length prefix at the start of every payload; a mismatch on
		/// load yields an empty list.
		/// </summary>
		private static readonly byte[] FileHeader = Encoding.ASCII.GetBytes("BPNTF1");
		private readonly object _notificationsLock = new object();
		private readonly TaskCompletionSource<bool> _notificationsLoaded = new TaskCompletionSource<bool>();
		private readonly string _notificationsFilePath;
		/// <summary>
		/// The same key is used by StringCipher.Encrypt on save and Decrypt on load, so changing it
		/// stops existing cache files from loading.
		/// </summary>
		private const string NotificationsFilePassword = "<notifications-file-password>";
		private const int MaxConcurrentImageDownloads = 4;
		private bool _hasFilteredNotifications;
		/// <summary>
		/// Holds 0 or 1: RequestPersist sets it and the worker clears it before each write, so
		/// bursts of requests coalesce into one write.
		/// </summary>
		private int _persistPending;
		/// <summary>
		/// Re-entry guard for HandleNotificationLifecyclePropertyChanged while it dismisses a legal
		/// group.
		/// </summary>
		private bool _isDismissingLegalNotificationGroup;

		private NotificationsService()
		{
			string notificationsFolder = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				CompanyAppDataFolder,
				ProductAppDataFolder);

			_notificationsFilePath = Path.Combine(
				notificationsFolder,
				"notifications.bin");

			Mediator<SdkNotificationsUpdateMessage>.Instance.Register(this, OnSdkNotificationsReceived);

			FilteredNotificationsView = new ListCollectionView(Notifications);
			// Hides dismissed items and items outside their lifecycle bounds. Non-legal items pass
			// from there.
			FilteredNotificationsView.Filter = o =>
			{
				var item = (NotificationItem)o;
				var now = DateTimeOffset.Now;
				if (item.Dismissed || !item.IsInLifecycleBounds(now))
				{
					return false;
				}

				// A legal item competes with every visible item of the same subtype
				// (case-insensitive), and only the winner shows. Ranking is by version date, then
				// latest ReceivedAt, then lowest UUID. Example: A has an enforcement start of day
				// 10, and B has no enforcement date but a lifecycle start of day 12. B ranks
				// first, so A is hidden.
				var legalSubtype = NotificationItem.GetLegalNotificationSubtype(item.Type);
				if (legalSubtype == null)
				{
					return true;
				}

				var currentVersion = Notifications
					.Where(candidate =>
						!candidate.Dismissed &&
						candidate.IsInLifecycleBounds(now) &&
						string.Equals(NotificationItem.GetLegalNotificationSubtype(candidate.Type), legalSubtype, StringComparison.OrdinalIgnoreCase))
					.OrderByDescending(GetLegalNotificationVersionDate)
					.ThenByDescending(candidate => candidate.ReceivedAt)
					.ThenBy(candidate => candidate.NotificationUuid, StringComparer.Ordinal)
					.FirstOrDefault();

				return ReferenceEquals(item, currentVersion);
			};
			// Lowest Priority value first, then the newest received, with the UUID as a stable
			// tie-break.
			FilteredNotificationsView.SortDescriptions.Add(new SortDescription(nameof(NotificationItem.Priority), ListSortDirection.Ascending));
			FilteredNotificationsView.SortDescriptions.Add(new SortDescription(nameof(NotificationItem.ReceivedAt), ListSortDirection.Descending));
			FilteredNotificationsView.SortDescriptions.Add(new SortDescription(nameof(NotificationItem.NotificationUuid), ListSortDirection.Ascending));
			// Live shaping re-evaluates an item when one of the listed properties changes. The
			// filter reads the clock only when it runs, so an item whose end date passes drops out
			// at the next refresh or property change.
			FilteredNotificationsView.IsLiveFiltering = true;
			FilteredNotificationsView.IsLiveSorting = true;
			FilteredNotificationsView.LiveFilteringProperties.Add(nameof(NotificationItem.Dismissed));
			FilteredNotificationsView.LiveFilteringProperties.Add(nameof(NotificationItem.LifecycleStartDate));
			FilteredNotificationsView.LiveFilteringProperties.Add(nameof(NotificationItem.LifecycleEndDate));
			FilteredNotificationsView.LiveSortingProperties.Add(nameof(NotificationItem.Priority));
			FilteredNotificationsView.LiveSortingProperties.Add(nameof(NotificationItem.ReceivedAt));
			FilteredNotificationsView.LiveSortingProperties.Add(nameof(NotificationItem.NotificationUuid));
			((INotifyCollectionChanged)FilteredNotificationsView).CollectionChanged += (_, __) =>
			{
				// Fires on view adds, removes and refreshes, so HasFilteredNotifications follows
				// what the view currently shows.
				HasFilteredNotifications = FilteredNotificationsView.Cast<object>().Any();
			};
			HasFilteredNotifications = FilteredNotificationsView.Cast<object>().Any();

			StartPersistenceWorker();
			// Loading is not awaited here; callers wait on NotificationsLoaded instead.
			_ = InitializeNotifications();
		}

		public static NotificationsService Instance
		{
			get
			{
				// The outer check skips the lock once the instance exists. The inner check stops
				// two threads that both saw null from building two instances.
				if (_Instance == null)
				{
					lock (_SyncLock)
					{
						if (_Instance == null)
						{
							_Instance = new NotificationsService();
						}
					}
				}
				return _Instance;
			}
		}
		public async Task InitializeNotifications()
		{
			// LoadFromFile swallows its own errors, so NotificationsLoaded completes even when the
			// cache is missing or cannot be read.
			await LoadFromFile(_notificationsFilePath);
			_notificationsLoaded.TrySetResult(true);
			LogWriter.Debug($"NotificationsService initialized. Loaded {_notifications.Count} notification(s) from cache.");

			if (!Notifications.Any()) return;

			// Picks items in bounds that have an image URL but neither a built image nor bytes.
			// One example is an item saved before its start date, whose bytes the worker cleared.
			var visibleItemsWithMissingImages = await Application.Current.Dispatcher.InvokeAsync(() =>
				Notifications
					.Where(item => item.IsInLifecycleBounds(DateTimeOffset.Now))
					.Where(item => !string.IsNullOrWhiteSpace(item.ImageUrl) && item.Image == null)
					.Where(item => item.ImageBytes == null || item.ImageBytes.Length == 0));

			if (!visibleItemsWithMissingImages.Any()) return;

			LogWriter.Debug(
				$"Found {visibleItemsWithMissingImages.Count()} notification(s) with missing image cache, " +
				"resolving asynchronously.");

			var resolvedCount = await ResolveImagesAsync(visibleItemsWithMissingImages);
			// Saves again only if at least one image arrived, so the downloaded bytes reach the
			// file.
			if (resolvedCount > 0)
			{
				RequestPersist();
			}
		}

		/// <summary>
		/// Works in two passes under _DataLock on the dispatcher. The first picks SDK entries whose
		/// UUID is not yet listed. After the images download outside the lock, the second checks
		/// UUIDs again, because another message may have added the same items in the meantime.
		/// </summary>
		public async void OnSdkNotificationsReceived(SdkNotificationsUpdateMessage msg)
		{
			var sdkNotifications = msg.Notifications;
			if (sdkNotifications == null || !sdkNotifications.Any())
			{
				return;
			}

			IEnumerable<NotificationItem> newItems = null;

			lock (_DataLock)
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					var existingUuids = Notifications.Select(n => n.NotificationUuid);
					newItems = sdkNotifications
						.Where(n => !existingUuids.Contains(n.NotificationUuid))
						.ToNotificationItems();
				});
			}

			if (!newItems.Any())
			{
				return;
			}

			await ResolveImagesAsync(newItems);

			var itemsAdded = false;
			lock (_DataLock)
			{
				Application.Current.Dispatcher.Invoke(() =>
				{
					var existingUuids = Notifications.Select(n => n.NotificationUuid);
					foreach (var item in newItems.Where(n => !existingUuids.Contains(n.NotificationUuid)))
					{
						var itemCopy = item;
						// Each added item gets the lifecycle handler and a fresh ReceivedAt, which
						// drives sort order and the legal tie-break.
						itemCopy.LifecyclePropertyChanged += () => HandleNotificationLifecyclePropertyChanged(itemCopy);
						itemCopy.ReceivedAt = DateTimeOffset.Now;
						Notifications.Add(itemCopy);
						itemsAdded = true;
					}

					if (itemsAdded)
					{
						// A full refresh re-ranks every item, because a new legal version can hide
						// an older one that live filtering would not recheck.
						FilteredNotificationsView.Refresh();
					}
				});
			}

			if (!itemsAdded)
			{
				return;
			}

			RequestPersist();
			LogWriter.Trace($"SDK notifications merged. Total={Notifications.Count}, New={newItems.Count()}");
		}

		/// <summary>
		/// Reverses PersistSnapshot: read UTF-8 text, decrypt with StringCipher, decode Base64,
		/// then parse the binary payload. A blank file or failed decrypt leaves the list unchanged,
		/// while a readable file replaces listed items with matching UUIDs and keeps the others.
		/// Any exception is logged and swallowed.
		/// </summary>
		public async Task LoadFromFile(string filePath)
		{
			try
			{
				if (!File.Exists(filePath))
				{
					return;
				}

				string encryptedText;
				using (var reader = new StreamReader(filePath, Encoding.UTF8))
				{
					encryptedText = await reader.ReadToEndAsync();
				}

				if (string.IsNullOrWhiteSpace(encryptedText))
				{
					return;
				}

				var decryptedText = StringCipher.Decrypt(encryptedText, NotificationsFilePassword);
				if (string.IsNullOrWhiteSpace(decryptedText))
				{
					LogWriter.Error($"Failed to decrypt [{filePath}].");
					return;
				}

				var payloadBytes = Convert.FromBase64String(decryptedText);
				var loadedItems = DeserializeItems(payloadBytes);
				if (loadedItems == null)
				{
					return;
				}

				lock (_DataLock)
				{
					Application.Current.Dispatcher.Invoke(() =>
					{
						var loadedUuids = new HashSet<string>(loadedItems.Select(i => i.NotificationUuid));
						foreach (var existing in Notifications.Where(n => loadedUuids.Contains(n.NotificationUuid)).ToList())
						{
							Notifications.Remove(existing);
						}
						foreach (var item in loadedItems)
						{
							// The handler is attached here as well, so loaded items persist and
							// group-dismiss just like merged ones.
							item.LifecyclePropertyChanged += () => HandleNotificationLifecyclePropertyChanged(item);
							Notifications.Add(item);
						}

						FilteredNotificationsView.Refresh();
					});
				}
			}
			catch (Exception e)
			{
				LogWriter.Error("Exception caught while loading notifications cache.");
				LogWriter.Error(LogWriter.GetExceptionString(e));
			}
		}

		/// <summary>
		/// Dismisses every undismissed item in the same legal group as type and returns how many
		/// were matched. Non-legal types return 0 without touching anything.
		/// </summary>
		public int DismissLegalNotificationsOfType(string type)
		{
			if (!NotificationItem.IsLegalNotificationType(type))
			{
				return 0;
			}

			var matchingNotifications = Notifications
				.Where(item => !item.Dismissed && NotificationItem.HasSameLegalNotificationType(item.Type, type))
				.ToList();

			foreach (var notification in matchingNotifications)
			{
				notification.Dismiss();
			}

			return matchingNotifications.Count;
		}

		/// <summary>
		/// Runs on every lifecycle change of an item and always asks for a save. When a legal item
		/// has become dismissed, it also dismisses all other undismissed versions of that group.
		/// </summary>
		private void HandleNotificationLifecyclePropertyChanged(NotificationItem item)
		{
			RequestPersist();

			if (!item.Dismissed || _isDismissingLegalNotificationGroup || !NotificationItem.IsLegalNotificationType(item.Type))
			{
				return;
			}

			// Set before the loop so that any events raised by these Dismiss calls only request a
			// save and do not start the group pass again.
			_isDismissingLegalNotificationGroup = true;
			try
			{
				var otherVersions = Notifications
					.Where(candidate =>
						!candidate.Dismissed &&
						NotificationItem.HasSameLegalNotificationType(candidate.Type, item.Type))
					.ToList();

				foreach (var otherVersion in otherVersions)
				{
					otherVersion.Dismiss();
				}
			}
			finally
			{
				_isDismissingLegalNotificationGroup = false;
			}

			// Live filtering rechecks only items whose own properties changed, so a full refresh
			// is needed to re-rank the remaining legal versions.
			FilteredNotificationsView.Refresh();
		}

		/// <summary>
		/// Fallback chain for ranking legal versions; an item with none of the three dates sorts
		/// last.
		/// </summary>
		private static DateTimeOffset GetLegalNotificationVersionDate(NotificationItem item)
			=> item.EnforcementStartDate ?? item.LifecycleStartDate ?? item.ReceivedAt ?? DateTimeOffset.MinValue;

		public bool HasFilteredNotifications
		{
			get => _hasFilteredNotifications;
			private set => SetValue(ref _hasFilteredNotifications, value);
		}

		public ObservableCollection<NotificationItem> Notifications
		{
			get => _notifications;
			set => SetValue(ref _notifications, value);
		}

		public Task NotificationsLoaded => _notificationsLoaded.Task;

		private void StartPersistenceWorker()
		{
			_ = Task.Run(PersistWorkerAsync);
		}

		public void RequestPersist()
		{
			// Only the 0-to-1 transition releases the semaphore. Example: three calls before the
			// worker runs set the flag once and release once, so the worker writes once.
			if (Interlocked.Exchange(ref _persistPending, 1) == 0)
			{
				_persistSignal.Release();
			}
		}

		private async Task PersistWorkerAsync()
		{
			while (true)
			{
				await _persistSignal.WaitAsync();
				// The one-second pause lets further requests join the same write.
				await Task.Delay(TimeSpan.FromSeconds(1));

				try
				{
					// Repeats while requests arrived during the previous write. Such a request
					// also releases the semaphore, so the next outer pass may find the flag
					// already clear and write nothing.
					while (Interlocked.Exchange(ref _persistPending, 0) == 1)
					{
						NotificationItem[] snapshot;
						lock (_notificationsLock)
						{
							snapshot = Application.Current.Dispatcher.Invoke(() => Notifications.ToArray());
						}

						await Application.Current.Dispatcher.InvokeAsync(() =>
						{
							// Images of hidden items are dropped before saving, so the file keeps
							// bytes only for items that are in bounds and not dismissed.
							foreach (var item in snapshot.Where(item => item.Dismissed || !item.IsInLifecycleBounds(DateTimeOffset.Now)))
							{
								item.Image = null;
								item.ImageBytes = null;
							}
						});

						PersistSnapshot(snapshot);
					}
				}
				catch (Exception e)
				{
					LogWriter.Error("Exception caught while persisting notifications cache.");
					LogWriter.Error(LogWriter.GetExceptionString(e));
				}
			}
		}

		/// <summary>
		/// Overwrites the whole file with the full snapshot each time, encrypting in the reverse
		/// order of LoadFromFile.
		/// </summary>
		private void PersistSnapshot(IEnumerable<NotificationItem> snapshot)
		{
			var dir = Path.GetDirectoryName(_notificationsFilePath);
			if (string.IsNullOrWhiteSpace(dir))
			{
				return;
			}

			Directory.CreateDirectory(dir);

			var payloadBytes = SerializeItems(snapshot);
			var plainText = Convert.ToBase64String(payloadBytes);
			var encryptedText = StringCipher.Encrypt(plainText, NotificationsFilePassword);

			File.WriteAllText(_notificationsFilePath, encryptedText, Encoding.UTF8);
		}

		/// <summary>
		/// Layout: Int32 header length, header bytes, Int32 item count, then one length-prefixed
		/// UTF-8 JSON string per item as written by BinaryWriter.Write(string).
		/// </summary>
		private static byte[] SerializeItems(IEnumerable<NotificationItem> items)
		{
			using (var ms = new MemoryStream())
			using (var writer = new BinaryWriter(ms, Encoding.UTF8))
			{
				writer.Write(FileHeader.Length);
				writer.Write(FileHeader);
				writer.Write(items.Count());

				foreach (var item in items.ToNotificationDtoItems())
				{
					var jsonPayload = JsonConvert.SerializeObject(item);
					writer.Write(jsonPayload);
				}

				writer.Flush();
				return ms.ToArray();
			}
		}

		private static IEnumerable<NotificationItem> DeserializeItems(byte[] payload)
		{
			if (payload == null || payload.Length == 0)
			{
				return Array.Empty<NotificationItem>();
			}

			try
			{
				using (var ms = new MemoryStream(payload))
				using (var reader = new BinaryReader(ms, Encoding.UTF8))
				{
					// A non-positive header length or a header mismatch returns an empty list
					// instead of failing.
					int headerLength = reader.ReadInt32();
					if (headerLength <= 0)
					{
						return Array.Empty<NotificationItem>();
					}

					var header = reader.ReadBytes(headerLength);
					if (!header.SequenceEqual(FileHeader))
					{
						LogWriter.Warn("Notifications cache has unexpected header. Starting with empty cache.");
						return Array.Empty<NotificationItem>();
					}

					int count = reader.ReadInt32();
					// A negative count gives zero capacity, and the loop then does not run.
					var loaded = new List<NotificationDtoItem>(Math.Max(count, 0));
					for (int i = 0; i < count; i++)
					{
						var jsonPayload = reader.ReadString();
						// Blank JSON entries and ones that deserialize to null are skipped, so the
						// result can hold fewer items than count.
						if (string.IsNullOrWhiteSpace(jsonPayload))
						{
							continue;
						}

						var item = JsonConvert.DeserializeObject<NotificationDtoItem>(jsonPayload);
						if (item != null)
						{
							loaded.Add(item);
						}
					}

					return loaded.ToNotificationItems();
				}
			}
			catch (Exception e)
			{
				LogWriter.Error("Exception caught while parsing notifications cache payload.");
				LogWriter.Error(LogWriter.GetExceptionString(e));
				return Array.Empty<NotificationItem>();
			}
		}

		/// <summary>
		/// Returns how many items received image bytes. At most MaxConcurrentImageDownloads
		/// downloads run at once, and item properties are read and written on the dispatcher.
		/// Example: six items, two without a URL and one failed download, give 3.
		/// </summary>
		private async Task<int> ResolveImagesAsync(IEnumerable<NotificationItem> itemsToResolve)
		{
			var items = itemsToResolve.ToList();
			using (var semaphore = new SemaphoreSlim(MaxConcurrentImageDownloads))
			{
				var tasks = items.Select(async item =>
				{
					string imageUrl = null;
					string notificationId = null;
					NotificationPriority priority = NotificationPriority.Normal;
					await Application.Current.Dispatcher.InvokeAsync(() =>
					{
						imageUrl = item.ImageUrl;
						notificationId = item.NotificationUuid;
						priority = item.Priority;
					});

					if (string.IsNullOrEmpty(imageUrl))
					{
						return 0;
					}

					await semaphore.WaitAsync();
					try
					{
						byte[] imageBytes;
						imageBytes = await ResolveImageUrlAsync(imageUrl);

						// An empty or failed download leaves the item unchanged and counts 0, and
						// the finally block still releases the semaphore.
						if (imageBytes == null || imageBytes.Length == 0)
						{
							return 0;
						}

						await Application.Current.Dispatcher.InvokeAsync(() =>
						{
							item.ImageBytes = imageBytes;
						});
						// Builds the displayed image from the new bytes. An exception here counts
						// as 0 and is logged with the UUID.
						await item.BuildImageForCurrentTheme();

						return 1;
					}
					catch (Exception e)
					{
						LogWriter.Warn($"Failed to cache image for notification {notificationId}: {e.Message}");
						return 0;
					}
					finally
					{
						semaphore.Release();
					}
				});

				var results = await Task.WhenAll(tasks);
				return results.Sum();
			}
		}

		/// <summary>
		/// Returns null for a blank URL or any download error, so callers only need a null-or-empty
		/// check.
		/// </summary>
		private static async Task<byte[]> ResolveImageUrlAsync(string imageUrl)
		{
			if (string.IsNullOrWhiteSpace(imageUrl))
			{
				return null;
			}

			try
			{
				using (var webClient = new System.Net.WebClient())
				{
					return await webClient.DownloadDataTaskAsync(imageUrl);
				}
			}
			catch
			{
				return null;
			}
		}

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Returns false without raising anything when the value equals the field by object.Equals.
		/// A collection value also gets a handler that raises PropertyChanged for this property on
		/// each collection change.
		/// </summary>
		protected bool SetValue<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (Equals(value, field)) return false;

			field = value;

			if (value is INotifyCollectionChanged notifyCollectionChanged)
			{
				notifyCollectionChanged.CollectionChanged += (s, e) => { NotifyPropertyChanged(propertyName); };
			}

			NotifyPropertyChanged(propertyName);

			return true;
		}

		protected void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
