/*
 * Holds header fields, company fields and line maps for a payment printout.
 */
#pragma warning disable CS8618,CS8602
namespace Plati;
using System.Data.Common;

internal record PaymentPrintSnapshot(Dictionary<string,string> Header,Dictionary<string,string> Company,List<Dictionary<string,string>> Lines);
