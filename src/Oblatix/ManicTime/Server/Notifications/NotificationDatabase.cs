/*
 * Stores notifications per user in a cached document database and limits every read, save and
 * delete to the current tenant's user whenever that user ID is set. Configure builds the
 * underlying store, so it must run before any other method uses _documentDatabase. Saves and
 * deletes take a shared async lock, read all current documents to check against, and write in one
 * batch. After releasing the lock they publish before/after pairs to the NotificationsSaved
 * observer. A notification with no timestamp is created, and one with a timestamp updates an
 * existing document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Invoicing;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationDatabase :
    IDocumentDatabase
{
    private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
    private readonly TenantAccessor _tenantAccessor;
    private readonly IObserver<NotificationsSaved> _notificationsSavedObserver;
    /// <summary>
    /// Serializes SaveAsync and DeleteAsync within this instance, so one call's read-check-write
    /// sequence cannot interleave with another's; GetAllAsync and GetAsync do not take it.
    /// </summary>
    private readonly AsyncLock _updateLock = new AsyncLock();

    /// <summary>
    /// Null until IDocumentDatabase.Configure assigns it.
    /// </summary>
    private DocumentDatabaseWithCaching<NotificationDto, int, NotificationDto> _documentDatabase;

    /// <summary>
    /// Read anew on each access; SaveAsync, DeleteAsync and GetAllAsync copy UserId into a local
    /// once, so each call works with a single tenant value.
    /// </summary>
    private Tenant Tenant => _tenantAccessor.Tenant; 

    public NotificationDatabase(
        DocumentDatabaseWithCachingFactory documentDatabaseFactory,
        TenantAccessor tenantAccessor,
        IObserver<NotificationsSaved> notificationsSavedObserver)
    {
        _documentDatabaseFactory = documentDatabaseFactory;
        _tenantAccessor = tenantAccessor;
        _notificationsSavedObserver = notificationsSavedObserver;
    }

    public async Task<Notification[]> GetAllAsync(CancellationToken cancellationToken)
    {
        using (Profiler.Task("NotificationDocumentDatabase.GetAll"))
        {
            // A null user ID means no user filter, so every document is returned; otherwise only
            // documents owned by that user are returned.
            int? tenantId = Tenant.UserId;
            NotificationDto[] documents = await _documentDatabase.GetAllAsync(cancellationToken)
                .ConfigureAwait(false);

            return documents
                .Where(a =>
                    !tenantId.HasValue ||
                    (a.UserId == tenantId))
                .Select(a => a.CreateNotification())
                .ToArray();
        }
    }

    public async Task<Notification> GetAsync(int id, CancellationToken cancellationToken)
    {
        using (Profiler.Task("NotificationDocumentDatabase.Get"))
        {
            NotificationDto document = await _documentDatabase.GetSingleAsync(id, cancellationToken)
                .ConfigureAwait(false);

            // A document owned by another user is reported as null, exactly like a missing one.
            if (document is not null &&
                (Tenant.UserId is null ||
                 document.UserId == Tenant.UserId))
            {
                return document.CreateNotification();
            }

            return null;
        }
    }

    public async Task<Notification[]> SaveAsync(Notification[] notifications, CancellationToken cancellationToken)
    {
        using (Profiler.Task("NotificationDocumentDatabase.Save"))
        {
            Notification[] notificationsAfter;
            Dictionary<int, Notification> notificationsBefore;

            using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                int? tenantId = Tenant.UserId;

                List<DocumentDatabaseBatchCommand<NotificationDto>> batchCommands = new List<DocumentDatabaseBatchCommand<NotificationDto>>();
                // Only updates (non-null Timestamp) need their previous version; two updates with
                // the same Id make ToDictionary throw ArgumentException before anything is
                // written.
                Dictionary<int, Notification> notificationsToUpdate = notifications
                    .Where(a => a.Timestamp is not null)
                    .ToDictionary(a => a.Id);
                
                NotificationDto[] documents = await _documentDatabase.GetAllAsync(cancellationToken)
                    .ConfigureAwait(false);

                // Previous versions are looked up among all documents regardless of owner;
                // ownership is checked per notification in the loop below.
                notificationsBefore = documents
                    .Where(a => notificationsToUpdate.ContainsKey(a.Id))
                    .ToDictionary(a => a.Id, a => a.CreateNotification());


                foreach (Notification notification in notifications)
                {
                    // Checked for creates and updates alike, so a tenant cannot save a
                    // notification under another user's ID.
                    if (tenantId.HasValue)
                    {
                        if (notification.UserId != tenantId)
                        {
                            throw new InvalidOperationException("Invalid user ID");
                        }
                    }

                    // No timestamp means the notification is new and gets a create command.
                    if (notification.Timestamp is null)
                    {
                        batchCommands.Add(DocumentDatabaseBatchCommand.Create(NotificationDto.Create(notification)));
                    }
                    else
                    {
                        // An update whose document is missing, or belongs to another user, fails
                        // as a concurrency error, so a foreign document looks absent rather than
                        // forbidden.
                        if (!notificationsBefore.TryGetValue(notification.Id, out Notification notificationBefore) ||
                            (tenantId.HasValue && notificationBefore.UserId != tenantId))
                        {
                            throw new DBConcurrencyException($"Notification {notification.Id} not found");
                        }

                        if (notificationBefore.UserId != notification.UserId)
                        {
                            throw new InvalidOperationException("Cannot change notification user");
                        }
                        
                        batchCommands.Add(DocumentDatabaseBatchCommand.Update(NotificationDto.Create(notification)));
                    }
                }

                // All creates and updates go in one batch; the documents it returns, carrying
                // their stored timestamps, become the method's result.
                NotificationDto[] newDocuments = await _documentDatabase.ExecuteBatchAsync(
                        batchCommands.ToArray(), cancellationToken)
                    .ConfigureAwait(false);

                notificationsAfter = newDocuments
                    .Select(a => a.CreateNotification())
                    .ToArray();
            }
            
            // Store for subscriptions
            NotificationSaved[] notificationsSaved = notificationsAfter
                .Select(a => new NotificationSaved(
                    notificationBeforeSave: notificationsBefore.GetValueOrDefault(a.Id),
                    notificationAfterSave: a))
                .ToArray();
            // Published only after the lock is released; created notifications get a null before
            // value because notificationsBefore holds only the IDs that were updated.
            _notificationsSavedObserver.OnNext(new NotificationsSaved(notificationsSaved));
            
            return notificationsAfter;
        }
    }

    public async Task DeleteAsync(int[] ids, CancellationToken cancellationToken)
    {
        using (Profiler.Task("NotificationDocumentDatabase.Delete"))
        {
            NotificationDto[] notificationsBefore;

            using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                int? tenantId = Tenant.UserId;

                NotificationDto[] documents = await _documentDatabase.GetAllAsync(cancellationToken)
                    .ConfigureAwait(false);

                Dictionary<int, NotificationDto> documentsBefore = documents
                    .ToDictionary(a => a.Id);

                // Duplicate IDs collapse, and IDs that are unknown or owned by another user are
                // skipped without error; for example, ids [4, 4, 9] with only 4 stored and owned
                // by the tenant delete document 4 once.
                notificationsBefore = ids
                    .Distinct()
                    .Select(a => documentsBefore.GetValueOrDefault(a))
                    .Where(a => a is not null &&
                        (!tenantId.HasValue || a.UserId == tenantId))
                    .ToArray();

                DocumentDatabaseBatchCommand<NotificationDto>[] batchCommands = notificationsBefore
                    .Select(a => DocumentDatabaseBatchCommand.Delete(a))
                    .ToArray();
                
                await _documentDatabase.ExecuteBatchAsync(
                        batchCommands.ToArray(), cancellationToken)
                    .ConfigureAwait(false);
            }
            
            // Each deleted notification is published with a null after value; an empty array is
            // still published when no ID matched.
            _notificationsSavedObserver.OnNext(new NotificationsSaved(
                notificationsBefore
                    .Select(a => new NotificationSaved(a.CreateNotification(), null))
                    .ToArray()));
        }
    }

    /// <summary>
    /// Must run before any other method, since it is what creates _documentDatabase.
    /// </summary>
    void IDocumentDatabase.Configure()
    {
        // UserId is stored as the document owner and Timestamp as document metadata, so neither is
        // serialized into the body; SetUpdateDocumentMetadata copies them back onto the DTO,
        // together with Id and UpdatedUtcTime. Each write computes the next timestamp by parsing
        // the current one and advancing it with Next.
        DocumentConfiguration<NotificationDto> configuration = 
            DocumentConfiguration
                .Create<NotificationDto>()
                .SetDocumentType("Notification")
                .SetId(u => u.Id, autoGenerate: false)
                .SetComputedOwner(a => a.UserId.ToString())
                .SetComputedKey(a => GetHashedNotificationKeyAsKey(a.Key, a.UserId))
                .DoNotSerialize(u => u.UserId)
                .SetComputedTimestamp(
                    a => a.Timestamp,
                    a => RandomSequence.Parse(a).Next().Format())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime, autoGenerate: false)
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((a, c) =>
                {
                    // Id and owner come back as strings, the ones written through SetId and
                    // SetComputedOwner, and are converted back to int here.
                    a.Id = Convert.ToInt32(c.Id);
                    a.UserId = Convert.ToInt32(c.Owner);
                    a.Timestamp = c.Timestamp;
                    a.UpdatedUtcTime = c.UpdatedUtcTime;
                    return a;
                });

        // The DTO is its own cached type, so construction and conversion are identity functions;
        // cached documents are kept for a default of five minutes.
        _documentDatabase = _documentDatabaseFactory.Create(
            DocumentDatabaseWithCachingConfiguration
                .Create(
                    configuration: configuration,
                    constructDto: a => a,
                    oneToOneConversion: a => a,
                    convertId: Convert.ToInt32,
                    convertIdToString: Convert.ToString,
                    dtoToId: a => a.Id,
                    dtoToTimestamp: a => RandomSequence.Parse(a.Timestamp),
                    dtoToMinimumCacheRefreshTime: a => a.UpdatedUtcTime,
                    defaultDocumentCacheTimeout: TimeSpan.FromMinutes(5)));
    }

    /// <summary>
    /// Produces the computed document key by combining the owner with a case-insensitive hash of
    /// Key.
    /// </summary>
    private string GetHashedNotificationKeyAsKey(string key, int userId)
    {
        return NotificationKey.Format(userId, key);
    }
}
