/*
 * Checks a payment or receipt request against a fixed order of rules and throws on the first one
 * that fails. It then saves the request and, if the store reports an over-allocated invoice,
 * rebuilds the invoice list to name the failing invoice and its balance. The inner catch swallows
 * any failure in that lookup, so the general message is thrown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plati;

    sealed partial class PaymentRepository
    {
        /// <summary>
        /// An exchange rate is accepted only with RON currency, must be positive, and may have at
        /// most 6 decimals; 4.9753 passes, while 4.97531234 fails because rounding to 6 places
        /// changes it.
        /// </summary>
        public static void Validate(PaymentRequest p){CurrencyRules.Require(p.Currency);if(p.ExchangeRate is decimal r&&(p.Currency!="RON"||r<=0||r>999999999999m||decimal.Round(r,6)!=r))throw new Exception("Curs invalid: introduceti RON pentru 1 EUR, maxim 6 zecimale.");
            if(p.Currency=="EUR"&&p.Type is 3 or 4)throw new Exception("CEC/BO sunt disponibile in modul RON.");
            // An opening balance must have exactly one confirmed line with no accounts and no
            // rate, and that line must match the header currency and amount.
            foreach(var l in p.Lines)FxRules.Cash(l,p);DirectionSql(p.Direction);if(IsOpening(p)&&(p.Lines.Count!=1||!p.Confirm||p.FirmAccountId!=null||p.PartnerAccountId!=null||p.ExchangeRate!=null||p.Lines[0].Currency!=p.Currency||p.Lines[0].Amount!=p.Amount))throw new Exception("Sold initial invalid.");
            // A negative amount on PLATA is allowed only for an opening balance, and a zero amount
            // only for type 7.
            if(p.Partner<=0||p.Type is<1 or>7||p.Direction=="PLATA"&&p.Amount<0&&!IsOpening(p)||p.Amount==0&&p.Type!=7||Math.Abs(p.Amount)>9999999999999999.99m||decimal.Round(p.Amount,2)!=p.Amount)throw new Exception("Partener, tip sau suma invalida.");
            if(p.Type is 3 or 4&&p.Due.Date<p.Date.Date)throw new Exception("Scadenta CEC/BO nu poate preceda data actului.");
            if(string.IsNullOrWhiteSpace(p.Number)||p.Number.Length>40||p.Series.Length>25||p.Explanation.Length>1000||new[]{p.PartnerAccount,p.PartnerBank,p.FirmAccount,p.FirmBank}.Any(x=>x.Length>100))throw new Exception("Numar obligatoriu sau text prea lung.");
            // The lines' cash sum must share the amount's sign and not exceed it: with amount 100,
            // lines of 60 and 50 sum to 110 and fail. A zero-amount act needs at least two lines,
            // one of them positive, summing to zero.
            if(p.Lines.Select(x=>x.DocumentId).Distinct().Count()!=p.Lines.Count||p.Lines.Any(x=>x.DocumentId==0||x.DocumentId==long.MinValue||x.Amount==0||decimal.Round(x.Amount,2)!=x.Amount)||p.Amount>=0&&(p.Lines.Sum(x=>FxRules.Cash(x,p))>p.Amount||p.Lines.Sum(x=>FxRules.Cash(x,p))<0)||p.Amount<0&&(p.Lines.Sum(x=>FxRules.Cash(x,p))<p.Amount||p.Lines.Sum(x=>FxRules.Cash(x,p))>0)||p.Amount==0&&(p.Lines.Count<2||!p.Lines.Any(x=>x.Amount>0)||p.Lines.Sum(x=>FxRules.Cash(x,p))!=0))throw new Exception("Alocari invalide sau suma alocata depaseste valoarea actului.");}
        /// <summary>
        /// Only errors whose message contains the allocation text are translated here; all others
        /// propagate unchanged.
        /// </summary>
        public async Task Save(PaymentRequest p,bool rollback=false,long existingId=0,int expectedRevision=0,bool allocationOnly=false){if(p.Type==1&&p.Confirm)await EnsureCashBoMetadata();try{await Run(BuildSave(p,rollback,existingId,expectedRevision,allocationOnly));}catch(Exception ex) when(ex.Message.Contains("Allocation exceeds current unpaid invoice balance")){var message="Suma repartizata pe o factura depaseste soldul disponibil sau are semnul gresit.\nActualizati lista si corectati repartizarea prin Modificare / avans. Suma ramasa poate fi repartizata pe alta factura sau pastrata ca avans.\nOperatia nu a fost salvata.";try
{
    // When only allocations are edited, the act's existing details are loaded so that its own
    // earlier amounts count as still available.
    List<Document> rows=p.Direction=="PLATA"?await new BoReader(boDatabase,boUser,boPassword).Load():(await Outgoing()).Select(x=>new Document(x.Id,x.Partner,"",x.Type,x.Series,x.Number,"","","",x.Value,x.BoReceipts+x.OwnReceipts,"RON")).ToList();rows.AddRange(await FxInvoices(p.Direction));var old=allocationOnly?await Details(existingId):new List<Dictionary<string,string>>();
    // Available is value minus paid plus this act's old amount: with value 1000 and 700 paid, 200
    // of it from this act, 500 is available. The first failing line replaces the message and ends
    // the loop.
    foreach(var l in p.Lines)if(rows.FirstOrDefault(x=>x.Id==l.DocumentId&&x.Currency==l.Currency) is{}r){decimal oldAmt=old.Where(x=>x["BO_DOCUMENT_ID"]==l.DocumentId.ToString()).Sum(x=>decimal.Parse(x["VALOARE"],System.Globalization.CultureInfo.InvariantCulture));decimal available=r.Value-r.Paid+oldAmt;if(!PaymentEditor.WithinBalance(l.Amount,available)){message=$"Factura {r.Series} {r.Number} (ID BO/document {r.Id})\nValoare factura: {r.Value:N2} {l.Currency}\nDeja achitat: {r.Paid-oldAmt:N2} {l.Currency}\nSold disponibil: {available:N2} {l.Currency}\nSuma repartizata in acest act: {l.Amount:N2} {l.Currency}\n\nCorectati repartizarea prin Modificare / avans. Suma ramasa poate fi repartizata pe alta factura sau pastrata ca avans.\nOperatia nu a fost salvata.";break;}}
}
catch{}throw new Exception(message);}}}
