/*
 * Dates stay plain strings here, so nothing parses or checks them.
 */
namespace Plati;

/// <summary>
/// Currency must stay last, since it alone has a default.
/// </summary>
record Document (
    long Id,
    int Partner,
    string Name,
    string Type,
    string Series,
    string Number,
    string Date,
    string Received,
    string Due,
    decimal Value,
    decimal Paid,
    string Currency = "RON"
);
