/*
 * Record equality compares every field by value, but Lines compares by list reference, not by its
 * entries.
 */
using System;
using System.Collections.Generic;

namespace Plati;

/// <summary>
/// Omitted trailing arguments default to PLATA, RON, and null ids and rate.
/// </summary>
internal record PaymentRequest(int Partner, int Type, string Series, string Number, DateTime Date, DateTime Due, decimal Amount, string Explanation, string PartnerAccount, string PartnerBank, string FirmAccount, string FirmBank, bool Confirm, List<PaymentLine> Lines, long? FirmAccountId = null, string Direction = "PLATA", long? PartnerAccountId = null, string Currency = "RON", decimal? ExchangeRate = null);
