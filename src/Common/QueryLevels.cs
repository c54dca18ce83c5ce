namespace BELROREL.DICOMSDK.Common
{
    /// <summary>
    /// The level of a find; the upper-case names are the same values, spelt as (0008,0052) holds them.
    /// </summary>
    public enum QueryLevels
    {
        Patient,
        Study,
        Series,
        Image,
        PATIENT = Patient,
        STUDY = Study,
        SERIES = Series,
        IMAGE = Image
    }
}
