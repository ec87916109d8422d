namespace DALSARIO.Explorer.Core.Wipe;

/// <summary>Ein Löschauftrag: Nummer, Auftraggeber, Bezeichnung, Bearbeiter und Stand.</summary>
public sealed record WipeJob(
    Guid Id,
    string Number,
    Guid CustomerId,
    string Title,
    string Operator,
    DateTimeOffset Created,
    WipeJobStatus Status,
    string Note = "");

/// <summary>Ein Auftraggeber mit Anschrift und Ansprechpartner.</summary>
public sealed record WipeCustomer(Guid Id, string Name, string Address, string Contact);
