/*
 * Runs an end-to-end check of euro invoices against a test database, then removes what it created.
 * TestFx creates one RON and one EUR account, then for each direction saves a EUR manual invoice
 * and pays it twice: once natively in EUR and once in RON at a manual rate. After each step it
 * re-reads balances, ledgers, allocations, integrity checks, print output and reports. FxInvoices
 * and FxActs are the read side those checks use. Every read and write goes through Run scripts,
 * and the finally block deletes the collected ids whatever happened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Plati;

internal sealed partial class PaymentRepository
{
	/// <summary>
	/// Throws on the first mismatch; reaching the final Console line means every check passed.
	/// </summary>
	public async Task TestFx()
	{
		int refundRate = 5;
		
		// The test writes and deletes rows, so it refuses any database whose path does not end
		// with the fixture file.
		if (!boDatabase.EndsWith("\\Tests\\AvizFixture.fdb", StringComparison.OrdinalIgnoreCase))
		{
			throw new Exception("EUR tests require the synthetic fixture.");
		}
		// The cleanup in the finally block deletes rows by the ids collected in these lists.
		List<long> docs = new List<long>();
		List<long> acts = new List<long>();
		List<long> accounts = new List<long>();
		// A unique tag makes the account names unique, so the Single lookup below finds exactly
		// the account just saved; accounts[0] is RON and accounts[1] is EUR.
		string tag = "FX-" + Guid.NewGuid().ToString("N");
		var scope = new ActScope { Repository = this, acts = acts };
		Task<long> SaveTracked(PaymentRequest request) => scope.SaveTrackedAsync(request);
		Task CancelTracked(long act, string direction) => scope.CancelAsync(act, direction);
		try
		{
				string[] currencies = new[] { "RON", "EUR" };
				foreach (string code in currencies)
				{
					await SaveManagedAccount(null, null, tag + code, "TEST", "BANCA", 1000m, DateTime.Today, true, code);
					accounts.Add((await ManagedAccounts()).Single(x => x.Name == tag + code).Id);
				}
				long ron = accounts[0];
				long eur = accounts[1];
				string[] directions = new[] { "PLATA", "INCASARE" };
				foreach (string direction in directions)
				{
					// The invoice type follows the direction, intrare for PLATA and iesire for
					// INCASARE, to match the type filter in FxInvoices. The total used below is
					// 121, which is 100 plus 21.
					ManualInvoice manual = new ManualInvoice(0L, 1, 1, "TEST", direction == "PLATA" ? "intrare" : "iesire", "FX", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, DateTime.Today, 100m, 21m, "EUR test", false, false, "EUR");
					long id = await SaveManual(manual);
					docs.Add(id);
					// Manual documents are addressed by negated ids, so a hit on -id in either RON
					// list means the EUR invoice leaked into it.
					bool leaked = (await new BoReader(boDatabase, boUser, boPassword).Load()).Any(x => x.Id == -id);
					if (!leaked)
					{
						leaked = (await Outgoing()).Any(x => x.Id == -id);
					}
					if (leaked)
					{
						throw new Exception("EUR leaked into RON list.");
					}
					// A confirmed native payment of 21 EUR against the 121 EUR invoice.
					PaymentRequest native = new PaymentRequest(1, 2, "FX", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, 21m, "Native EUR", "", "", tag + "EUR", "TEST", true, new List<PaymentLine>(1)
						{
							new PaymentLine(-id, 121m, 21m, "EUR")
						}, eur, direction, null, "EUR", null);
					long nativeId = await SaveTracked(native);
					// A RON draft at a manual rate, with 50 EUR allocated. Its amount of 512.35
					// equals 100 × 5.123456 = 512.3456, rounded, which matches the later 100 EUR
					// allocation.
					PaymentRequest cross = native with
					{
						Currency = "RON",
						ExchangeRate = 5.123456m,
						Amount = 512.35m,
						FirmAccountId = ron,
						FirmAccount = tag + "RON",
						Number = Guid.NewGuid().ToString("N"),
						Confirm = false,
						Lines = new List<PaymentLine>(1)
						{
							new PaymentLine(-id, 121m, 50m, "EUR")
						}
					};
					long crossId = await SaveTracked(cross);
					// FxInvoices counts only confirmed acts, so the draft must leave the paid
					// amount at the native 21.
					if ((await FxInvoices(direction)).Single(x => x.Id == -id).Paid != 21m)
					{
						throw new Exception("FX draft reduced invoice balance.");
					}
					await ConfirmDraft(crossId, 1);
					// After confirming, paid is 21 + 50 = 71. After the edit below it is 21 + 100
					// = 121.
					if ((await FxInvoices(direction)).Single(x => x.Id == -id).Paid != 71m)
					{
						throw new Exception("Partial FX confirmation incorrect.");
					}
					PaymentEntry confirmed = await LoadPayment(crossId, 2, "CONFIRMAT");
					await Save(confirmed.Request with
					{
						Lines = new List<PaymentLine>(1) { new PaymentLine(-id, 121m, 100m, "EUR") }
					}, false, crossId, 2, true);
					if ((await FxInvoices(direction)).Single(x => x.Id == -id).Paid != 121m)
					{
						throw new Exception("Native EUR paid balance incorrect.");
					}
					// Each account's ledger must hold only its own currency: ±21 on EUR and
					// ±512.35 on RON, negative for PLATA. The variable is true when either sum
					// differs.
					bool ledgerMixed = (await Movements(eur)).Sum(x => x.Signed) != (direction == "PLATA" ? (-21m) : 21m);
					if (!ledgerMixed)
					{
						ledgerMixed = (await Movements(ron)).Sum(x => x.Signed) != ((direction == "PLATA") ? (-512.35m) : 512.35m);
					}
					if (ledgerMixed)
					{
						throw new Exception("FX native ledgers mixed currencies.");
					}
					PaymentEntry loaded = await LoadPayment(crossId, 3, "CONFIRMAT");
					if (loaded.Request.Currency != "RON" || loaded.Request.ExchangeRate != 5.123456m || loaded.Request.Lines.Single().Currency != "EUR")
					{
						throw new Exception("FX reload lost currency/rate.");
					}
					// The allocation keeps both sides: VALOARE in invoice euros (100) and
					// VALOARE_ACT in act lei (512.35).
					Dictionary<string, string> detail = (await Details(crossId)).Single();
					if (decimal.Parse(detail["VALOARE"], CultureInfo.InvariantCulture) != 100m || decimal.Parse(detail["VALOARE_ACT"], CultureInfo.InvariantCulture) != 512.35m)
					{
						throw new Exception("FX allocation amounts mixed.");
					}
					if ((await Integrity()).Rows.Cast<DataRow>().Any(x => (string)x["COD"] == "FX_AMOUNT"))
					{
						throw new Exception("Correct FX rate flagged inconsistent.");
					}
					// The script lowers the RON side by 0.01 inside a transaction, reads the
					// FX_AMOUNT rows, and rolls back, so the tampering never persists.
					List<Dictionary<string, string>> bad = await Run(Begin.Replace("SET TERM ^ ;\n", "") + "UPDATE PLATI_ALOCARI SET VALOARE_ACT=VALOARE_ACT-0.01 WHERE ACT_ID=" + crossId + ";\n" + "SELECT 'FX_AMOUNT' AS COD,'EROARE' AS NIVEL,'ALOCARE' AS OBIECT,A.ID,A.VALOARE,A.VALOARE_ACT,G.CURS,'Suma in moneda actului nu corespunde cursului manual.' AS MESAJ FROM PLATI_ALOCARI A JOIN PLATI_DOCUMENTE D ON D.ID=A.DOCUMENT_ID JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE D.MONEDA='EUR' AND G.MONEDA='RON' AND G.CURS IS NOT NULL AND G.CURS>0;\nROLLBACK;\nQUIT;\n");
					if (!IntegrityTable(bad).Rows.Cast<DataRow>().Any(x => (string)x["COD"] == "FX_AMOUNT"))
					{
						throw new Exception("Incorrect FX cash amount not detected.");
					}
					// Both expected totals are the RON act amount. The printed lines must also
					// show the manual rate and the EUR currency.
					PaymentPrintLayout.CheckSnapshot(await PaymentPrint(crossId, 3), crossId, 3, "CONFIRMAT", 512.35m, 512.35m);
					List<string> ink = PaymentPrintLayout.Lines(await PaymentPrint(crossId, 3));
					if (!ink.Any((string x) => x.Contains("5.123456")) || !ink.Any((string x) => x.Contains("EUR")))
					{
						throw new Exception("FX print missing native amount/rate.");
					}
					// Setting PLATI_PRINT_QA renders the first print page to a PNG once, on the
					// PLATA pass only. The 827 × 1169 bitmap is A4 at 100 dpi, with 55-pixel
					// margins.
					string folderName = Environment.GetEnvironmentVariable("PLATI_PRINT_QA");
					if (folderName != null && direction == "PLATA")
					{
						PaymentPrintSnapshot fxSnapshot = await PaymentPrint(crossId, 3);
						Directory.CreateDirectory(folderName);
						using Bitmap image = new Bitmap(827, 1169);
						using Graphics graphics = Graphics.FromImage(image);
						graphics.Clear(Color.White);
						int first = 0;
						PaymentPrintLayout.Draw(graphics, new Rectangle(55, 55, 717, 1059), fxSnapshot, PaymentPrintLayout.Paginate(fxSnapshot, 85), ref first, 1);
						image.Save(Path.Combine(folderName, "fx-payment-print.png"));
					}
					// The report keys manual invoices by their negated id. The EUR report must
					// show 121 settled and nothing left, counted in euros.
					DataRow row = (await DetailedReport(DetailedReportKind.Documents, direction, DateTime.Today, DateTime.Today, false, false, "EUR")).Master.Rows.Cast<DataRow>().Single(x => (long)x["Cheie"] == -id);
					if ((decimal)row["PLATI_rendezett"] != 121m || (decimal)row["Rest"] != 0m)
					{
						throw new Exception("EUR report uses payment currency instead of invoice currency.");
					}
					row = (await DetailedReport(DetailedReportKind.Payments, direction, DateTime.Today, DateTime.Today, false, false, "RON")).Master.Rows.Cast<DataRow>().Single(x => (long)x["Cheie"] == crossId);
					if ((decimal)row["PLATI_rendezett"] != 512.35m)
					{
						throw new Exception("RON act report sums native EUR instead of RON.");
					}
					// At least the native EUR act and the RON act with a rate are expected.
					if ((await FxActs(1, direction)).Rows.Count < 2)
					{
						throw new Exception("FX acts list missing currencies.");
					}
					// Each operation here must fail: an allocation edit that changes the confirmed
					// header's rate, EUR lines on a RON act without a manual rate, and a EUR account
					// on a RON act. The text argument is tied to each rejection.
					await AssertFxInvalid(() => Save(loaded.Request with
					{
						ExchangeRate = 5m
					}, true, crossId, 3, true), "header cannot change");
					await AssertFxInvalid(() => Save(cross with
					{
						ExchangeRate = null
					}, true, crossId, 2), "curs manual");
					await AssertFxInvalid(() => Save(cross with
					{
						FirmAccountId = eur
					}, true, crossId, 2), "Invalid payment account");
					// The lookup is by the manual invoice's id, and the archived item must report
					// EUR.
					ArchiveDocument fx = (await ArchiveDocuments()).Single(x => x.Id == id);
					if (fx.Currency != "EUR")
					{
						throw new Exception("Archive currency missing.");
					}
					await SetArchived(fx, true);
					if ((await FxInvoices(direction)).Any(x => x.Id == -id))
					{
						throw new Exception("EUR archive did not remove active invoice.");
					}
					List<ArchiveDocument> old = await ArchiveDocuments();
					// Restores the archived manual invoice; without this, the Single lookup after
					// cancellation would throw.
					await SetArchived(old.Single(x => x.Id == id), false);
					await CancelTracked(crossId, direction);
					await CancelTracked(nativeId, direction);
					// Cancelling both acts must bring paid back to 0.
					if ((await FxInvoices(direction)).Single(x => x.Id == -id).Paid != 0m)
					{
						throw new Exception("FX cancellation did not restore native debt.");
					}
				}
				// A storno invoice with negative amounts, which lands in the INCASARE list.
				ManualInvoice refundDoc = new ManualInvoice(0L, 1, 1, "TEST", "storno", "FX", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, DateTime.Today, -100m, -21m, "EUR refund", false, false, "EUR");
				long refundId = await SaveManual(refundDoc);
				docs.Add(refundId);
				// -605 is -121 multiplied by refundRate, the value passed as the last argument here.
				PaymentRequest refund = new PaymentRequest(1, 2, "FX", Guid.NewGuid().ToString("N"), DateTime.Today, DateTime.Today, -605m, "EUR refund in RON", "", "", tag + "RON", "TEST", true, new List<PaymentLine>(1)
					{
						new PaymentLine(-refundId, -121m, -121m, "EUR")
					}, ron, "INCASARE", null, "RON", refundRate);
				long refundAct = await SaveTracked(refund);
				if ((await FxInvoices("INCASARE")).Single(x => x.Id == -refundId).Paid != -121m)
				{
					throw new Exception("FX refund sign incorrect.");
				}
				await CancelTracked(refundAct, "INCASARE");
				// -0.01 EUR at 2.5 gives -0.025. Expecting -0.03 means the midpoint rounds away
				// from zero, not to -0.02.
				PaymentRequest rounding = refund with
				{
					Amount = -0.03m,
					Lines = new List<PaymentLine>(1) { new PaymentLine(-refundId, -121m, -0.01m, "EUR") },
					ExchangeRate = 2.5m
				};
				if (FxRules.Cash(rounding.Lines.Single(), rounding) != -0.03m)
				{
					throw new Exception("Signed FX half-cent rounding incorrect.");
				}
				// Types 3 and 4 (CEC, bilet la ordin) must reject the refund as a EUR act.
				int[] types = new[] { 3, 4 };
				RefundOuterScope outer = new RefundOuterScope { Repository = this, refund = refund };
				outer.Self = outer;
				for (int k = 0; k < types.Length; k++)
				{
					await AssertFxInvalid(new RefundScope { type = types[k], Outer = outer }.SaveRefundAsync, "CEC/BO");
				}
				Console.WriteLine("PASS EUR invoices; native EUR and manual-rate RON settlement; signed refund; per-allocation rounding; account currency; draft/confirm/cancel; archive; currency-separated reports and print");
		}
		finally
		{
			// DefaultIfEmpty(0) keeps each IN list non-empty, so the SQL stays valid when a list
			// has no ids.
			string docIds = string.Join(",", docs.DefaultIfEmpty(0L));
			string actIds = string.Join(",", acts.DefaultIfEmpty(0L));
			string accountIds = string.Join(",", accounts.DefaultIfEmpty(0L));
			// One script with BAIL on: it rolls back any open work, starts a snapshot transaction,
			// bumps the lock row, then deletes children before parents (audit, allocations, acts,
			// documents, accounts) and commits once.
			await Run("SET BAIL ON;\nSET AUTODDL OFF;\nROLLBACK;\nSET TRANSACTION READ WRITE WAIT ISOLATION LEVEL SNAPSHOT;\nUPDATE PLATI_LOCKS SET REVIZIE=REVIZIE+1 WHERE ID=1;\n" + "DELETE FROM PLATI_AUDIT WHERE (OBIECT='PLATI_ACTE' AND OBIECT_ID IN(" + actIds + ")) OR (OBIECT='PLATI_DOCUMENTE' AND OBIECT_ID IN(" + docIds + ")) OR (OBIECT='PLATI_CONTURI' AND OBIECT_ID IN(" + accountIds + "));\n" + "DELETE FROM PLATI_ALOCARI WHERE ACT_ID IN(" + actIds + ");\n" + "DELETE FROM PLATI_ACTE WHERE ID IN(" + actIds + ");\n" + "DELETE FROM PLATI_DOCUMENTE WHERE ID IN(" + docIds + ");\n" + "DELETE FROM PLATI_CONTURI WHERE ID IN(" + accountIds + ");\nCOMMIT;\nQUIT;\n");
		}
	}

	/// <summary>
	/// Returns active, non-archived manual EUR invoices for a direction, with negated ids and a
	/// paid amount in euros.
	/// </summary>
	public async Task<List<Document>> FxInvoices(string direction)
	{
		DirectionSql(direction);
		// Paid sums VALOARE, the invoice-currency side, over confirmed acts of the same direction
		// only, so drafts and cancelled acts never count. PLATA lists intrare and retur, and
		// INCASARE lists iesire and storno.
		string fxSql = ReadStart + $"SELECT D.ID,D.BO_PARTENER_ID,P.NUME,D.TIP,D.SERIE,D.NUMAR,D.DATA_DOC,D.DATA_REC,D.DATA_SCAD,D.VALOARE_SNAPSHOT,COALESCE((SELECT SUM(A.VALOARE) FROM PLATI_ALOCARI A JOIN PLATI_ACTE G ON G.ID=A.ACT_ID WHERE A.DOCUMENT_ID=D.ID AND G.STARE='CONFIRMAT' AND G.SENS='{direction}'),0) AS PAID FROM PLATI_DOCUMENTE D JOIN PARTENERI P ON P.ID_PARTENER=D.BO_PARTENER_ID WHERE D.SURSA='MANUAL' AND D.MONEDA='EUR' AND D.EXCLUS=0 AND D.ARHIVAT=0 AND D.TIP IN({((direction == "PLATA") ? "'intrare','retur'" : "'iesire','storno'")}) ORDER BY D.DATA_DOC,D.ID;\nROLLBACK;\nQUIT;\n";
		return (await Run(fxSql)).Select((Dictionary<string, string> x) => new Document(-long.Parse(x["ID"]), int.Parse(x["BO_PARTENER_ID"]), Value(x, "NUME"), x["TIP"], Value(x, "SERIE"), Value(x, "NUMAR"), Value(x, "DATA_DOC"), Value(x, "DATA_REC"), Value(x, "DATA_SCAD"), decimal.Parse(x["VALOARE_SNAPSHOT"], CultureInfo.InvariantCulture), decimal.Parse(x["PAID"], CultureInfo.InvariantCulture), "EUR")).ToList();
	}

	/// <summary>
	/// Lists a partner's acts that are in EUR or carry a manual rate, adding a Curs_RON_EUR column.
	/// </summary>
	public async Task<DataTable> FxActs(int partner, string direction)
	{
			// A missing CURS key reads as "<null>", so a non-EUR row without a rate is dropped.
			List<Dictionary<string, string>> rows = (await List(partner, direction, null)).Where((Dictionary<string, string> x) => x["MONEDA"] == "EUR" || x.GetValueOrDefault("CURS", "<null>") != "<null>").ToList();
			DataTable table = DocumentLists.Payments(rows, false, true, partner, false);
			table.Columns.Add("Curs_RON_EUR", typeof(decimal));
			foreach (DataRow row in table.Rows)
			{
				// Each table row is matched back to its source dictionary by ID text; Single
				// throws if two source rows share an ID.
				Dictionary<string, string> source = rows.Single((Dictionary<string, string> x) => x["ID"] == row["ID"].ToString());
				row["Moneda"] = source["MONEDA"];
				// A CURS value that does not parse as an invariant-culture number, such as
				// "<null>", becomes DBNull.
				row["Curs_RON_EUR"] = (decimal.TryParse(source["CURS"], NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? ((object)value) : DBNull.Value);
			}
			return table;
	}
}
