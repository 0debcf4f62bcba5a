/*
 * Holds the state and steps used around payment records. ActScope saves payment requests and
 * recovers each new record id by re-listing, finds archived documents and checks pending lists.
 * DocumentScope builds on ActScope to archive, cancel and update one document, and RefundScope
 * saves a euro copy of a refund. Pending documents are matched by the negative of a record id,
 * while archive entries use the id itself, and DocumentScope reaches the repository only through
 * Acts, which must be set first.
 */
using System.Data;

namespace Plati;

internal sealed partial class PaymentRepository
{
    private sealed partial class RecordScope
    {
        public long id;

        /// <summary>
        /// Pending lists hold the negated id, so record 42 matches a document whose Id is -42.
        /// </summary>
        internal bool IsPendingDocument(Document x) => x.Id == -id;

        internal bool IsArchivedDocument(ArchiveDocument x) => x.Id == id;

        internal bool IsPendingDocumentAgain(Document x) => x.Id == -id;
    }

    private sealed class RefundOuterScope { public RefundOuterScope Self = null!; public PaymentRepository Repository = null!; public PaymentRequest refund = null!; }

    private sealed class RefundScope
    {
        public int type;

        public RefundOuterScope Outer;

        /// <summary>
        /// Saves a copy of the refund and leaves Outer.refund unchanged; the copy has its currency
        /// set to EUR, its exchange rate cleared and its type taken from this scope.
        /// </summary>
        internal Task SaveRefundAsync() => Outer.Self.Repository.Save(Outer.refund with
        {
            Currency = "EUR", ExchangeRate = null, Type = type, Amount = -121
        }, true, 0L, 0, false);
    }

    private sealed class ActScope
    {
        public PaymentRepository Repository;

        public List<long> acts;

        internal async Task<ArchiveDocument> FindArchivedAsync(long id)
        {
            var docs = await Repository.ArchiveDocuments();
            // Single throws when no archive entry, or more than one, has this id.
            return docs.Single(x => x.Id == id);
        }

        internal async Task<bool> IsPendingAsync(long id, bool incoming)
        {
            bool found;
            // Incoming checks a fresh BoReader load and outgoing checks Outgoing(); both compare
            // against -id.
            if (incoming)
                found = (await new BoReader(Repository.boDatabase, Repository.boUser, Repository.boPassword).Load()).Any(x => x.Id == -id);
            else
                found = (await Repository.Outgoing()).Any(x => x.Id == -id);
            return found;
        }

        internal async Task<long> SaveTrackedAsync(PaymentRequest req)
        {
            await Repository.Save(req, false, 0L, 0, false);
            // The new id comes from re-listing the partner's entries in the request's currency and
            // matching NUMAR to the request number, so Single throws if that number is missing or repeated.
            var inserted = (await Repository.List(req.Partner, req.Direction, req.Currency)).Single(x => x["NUMAR"] == req.Number);
            long id = long.Parse(inserted["ID"]);
            acts.Add(id);
            return id;
        }

        internal async Task CancelAsync(long id, string direction)
        {
            var loaded = (await Repository.List(1, direction, null)).Single(x => x["ID"] == id.ToString());
            // Passes the revision read just now, so the cancel targets the record's current
            // revision.
            await Repository.Cancel(id, int.Parse(loaded["REVIZIE"]));
        }
    }

    private sealed class DocumentScope
    {
        public long doc;

        public ArchiveDocument before;

        public long confirmed;

        public Dictionary<string, string> payment;

        public ManualInvoice d;

        public ActScope Acts;

        internal async Task ArchiveDocumentAsync()
        {
            var archived = await Acts.FindArchivedAsync(doc);
            await Acts.Repository.SetArchived(archived, true);
        }

        internal async Task ArchiveDocumentAgainAsync()
        {
            var archived = await Acts.FindArchivedAsync(doc);
            await Acts.Repository.SetArchived(archived, true);
        }

        internal Task ArchiveBefore() => Acts.Repository.SetArchived(before, true);

        internal bool IsPendingRow(DataRow x) => (long)x["Cheie"] == -doc;

        internal bool IsPendingRowAgain(DataRow x) => (long)x["Cheie"] == -doc;

        internal bool IsConfirmedPayment(Dictionary<string, string> x) => x["ID"] == confirmed.ToString();

        internal Task CancelConfirmed() => Acts.Repository.Cancel(confirmed, int.Parse(payment["REVIZIE"]));

        internal async Task UpdateInvoiceAsync()
        {
            // Copies d so the shared invoice keeps its values; the copy gets the document id and
            // the archive's current revision before it is saved.
            var updated = d with { };
            updated.Id = doc;
            var archived = await Acts.FindArchivedAsync(doc);
            updated.Revision = archived.Revision;
            await Acts.Repository.SaveManual(updated);
        }

        internal Task ArchiveBeforeAgain() => Acts.Repository.SetArchived(before, true);

        internal async Task ArchiveDocumentFinalAsync()
        {
            var archived = await Acts.FindArchivedAsync(doc);
            await Acts.Repository.SetArchived(archived, true);
        }
    }

    private sealed partial class ManualScope
    {
        public ManualInvoice d;

        public long id;

        public PaymentRequest request;

        public PaymentEntry loaded;

        public long act;

        public PaymentRepository Repository;

        internal bool IsIncomingInvoice(Document x) => x.Id == -id;

        internal bool IsOutgoingInvoice(OutgoingDocument x) => x.Id == -id;
    }
}
