/*
 * Declares records for payment lines and for saved payments with revision and state.
 */
using System.Data.Common;
using System.Text.Json;

namespace Plati;

internal record PaymentLine(long DocumentId, decimal ExpectedValue, decimal Amount, string Currency = "RON");
internal record PaymentEntry(long Id, int Revision, string State, PaymentRequest Request);
