/*
 * Records for opening data: a request wrapping one opening with two flags, and a table row whose
 * fire-rated and recess flags also display as "Yes" or blank.
 */
namespace VectorMEP;

public sealed record MepOpeningRequest(MepOpening Opening, bool FromPart, bool OnScreen);

public sealed record MepOpeningRow(Guid? Entity, string Drawing, string Id, string Shape, string Size, double Length,
    double Level, string Owners, string Status, string Feedback, string Note, bool FireRated, bool Recess,
    string Created, string Edited)
{
    public string FireRatedText => FireRated ? "Yes" : "";
    public string RecessText => Recess ? "Yes" : "";
}
