namespace AyaNovaMove
{
    // What kind of AyaNova 8 the move goes to, as its server says: hosted by us (with a limit on
    // the size of one file), the customer's own server, or not known.
    public enum TargetKind
    {
        Unknown,
        Hosted,
        SelfHosted
    }
}
