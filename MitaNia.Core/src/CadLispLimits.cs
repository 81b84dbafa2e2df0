/*
 * Holds a set of caps, which its error text calls LISP limits, as an immutable record with two
 * profiles. The property initializers give the default profile, and the larger static Applications
 * profile is marked Trusted. Callers shape an instance with an object initializer or a
 * with-expression, and internal code later calls Validate. Validate picks one of two range tables
 * by the Trusted flag and throws ArgumentOutOfRangeException at the first value outside it. The
 * defaults fit the untrusted table and Applications fits the trusted one, several at exactly a
 * ceiling, so moving a default or a ceiling usually means moving its partner too.
 */
namespace MitaNia.Core;

/// <summary>
/// As a sealed record, every property takes part in value equality, and a with-expression copies
/// all fields, Trusted included, before applying its own assignments. All setters are init-only, so
/// values are fixed once the initializer ends, which lets the single static Applications instance
/// be shared. No constructor checks anything, so an instance may hold out-of-range numbers until
/// Validate runs.
/// </summary>
public sealed record CadLispLimits
{
  /// <summary>
  /// Default 1,000,000. Validate accepts 1 to 4,000,000 when Trusted is false and 1 to 16,000,000
  /// when it is true. Applications uses 16,000,000, exactly the trusted ceiling, so raising that
  /// value there without raising the check makes Applications fail its own validation.
  /// </summary>
  public int MaximumSourceCharacters { get; init; } =
    1_000_000;

  /// <summary>
  /// Default 100,000, which is the untrusted ceiling itself, so the default profile has no headroom
  /// here. Trusted runs accept up to 4,000,000, the value Applications uses.
  /// </summary>
  public int MaximumParseNodes { get; init; } =
    100_000;

  /// <summary>
  /// Default 128, half the untrusted ceiling of 256. The trusted range is 1 to 512, and
  /// Applications sits at 512.
  /// </summary>
  public int MaximumParseDepth { get; init; } =
    128;

  /// <summary>
  /// Default 64, half the untrusted ceiling of 128. Trusted runs allow up to 512, which
  /// Applications uses. The untrusted ceiling here is lower than the one for MaximumParseDepth (128
  /// against 256), although both trusted ceilings are 512.
  /// </summary>
  public int MaximumCallDepth { get; init; } =
    64;

  /// <summary>
  /// Default 100,000. Untrusted runs must stay within 1 to 10,000,000. The trusted branch checks
  /// only the lower bound, so there the int range itself is the ceiling, 2,147,483,647, and
  /// Applications' 2,000,000,000 sits just under it.
  /// </summary>
  public int MaximumSteps { get; init; } =
    100_000;

  /// <summary>
  /// Default 100,000, equal to the untrusted ceiling. The trusted branch checks only that it is at
  /// least 1, and Applications sets 500,000,000.
  /// </summary>
  public int MaximumNewValues { get; init; } =
    100_000;

  /// <summary>
  /// Default 10,000. Unlike every other count here, zero passes validation in both branches,
  /// because the tests are &lt; 0 rather than &lt; 1; negatives fail. The untrusted ceiling is
  /// 100,000, the trusted branch has none beyond int, and Applications uses 100,000,000.
  /// </summary>
  public int MaximumRepeat { get; init; } =
    10_000;

  /// <summary>
  /// Default 256. The untrusted range is 1 to 4,096, and the trusted range is 1 to 16,384, the
  /// exact value Applications sets.
  /// </summary>
  public int MaximumFunctions { get; init; } =
    256;

  /// <summary>
  /// Default 2,048. The untrusted range is 1 to 10,000, and the trusted range is 1 to 100,000,
  /// again exactly Applications' value.
  /// </summary>
  public int MaximumGlobals { get; init; } =
    2_048;

  /// <summary>
  /// Default 100,000. The untrusted range is 1 to 1,000,000. The trusted branch only requires at
  /// least 1, and Applications sets 50,000,000.
  /// </summary>
  public int MaximumPersistentNodes { get; init; } =
    100_000;

  /// <summary>
  /// Default 1,000,000, a quarter of the untrusted ceiling of 4,000,000. The trusted branch
  /// requires only at least 1, and Applications sets 100,000,000.
  /// </summary>
  public int MaximumPersistentCharacters
  {
    get;
    init;
  } = 1_000_000;

  /// <summary>
  /// Default 65,536. The untrusted range is 1 to 1,000,000. The trusted branch requires at least 1,
  /// and Applications sets 10,000,000.
  /// </summary>
  public int MaximumOutputCharacters { get; init; } =
    65_536;

  /// <summary>
  /// Default 1,000. The untrusted range is 1 to 10,000. The trusted branch requires at least 1, and
  /// Applications sets 100,000,000.
  /// </summary>
  public int MaximumHostOperations { get; init; } =
    1_000;

  /// <summary>
  /// Default 256. The untrusted range is 1 to 4,096, and the trusted range is 1 to 65,536, the
  /// value Applications uses.
  /// </summary>
  public int MaximumCommandArguments { get; init; } =
    256;

  /// <summary>
  /// Default five seconds. Validate requires a strictly positive span in both branches, so
  /// TimeSpan.Zero or a negative span fails. The upper bound is 30 seconds untrusted and 24 hours
  /// trusted, and Applications uses 4 hours. For example, a default instance copied with 45 seconds
  /// fails, since 45 is above 30.
  /// </summary>
  public TimeSpan MaximumDuration { get; init; } =
    TimeSpan.FromSeconds(5);

  /// <summary>
  /// Default 65,536, exactly the untrusted ceiling. The trusted branch requires only at least 1,
  /// and that test shares a condition with the duration check. Applications sets 10,000,000.
  /// </summary>
  public int MaximumSelectionMembers { get; init; } =
    65_536;

  /// <summary>
  /// Default 32, the untrusted ceiling. The trusted range is 1 to 128, which is the value
  /// Applications uses.
  /// </summary>
  public int MaximumSelectionSets { get; init; } =
    32;

  /// <summary>
  /// Default 100,000, equal to the untrusted ceiling. The trusted branch requires at least 1, and
  /// Applications sets 50,000,000.
  /// </summary>
  public int MaximumSelectionReferences { get; init; } =
    100_000;

  /// <summary>
  /// Default 32, the untrusted ceiling. The trusted branch requires at least 1, and Applications
  /// sets 1,024.
  /// </summary>
  public int MaximumSelectionFilters { get; init; } =
    32;

  /// <summary>
  /// Default 250,000. The untrusted range is 1 to 1,000,000. The trusted branch requires at least
  /// 1, and Applications sets 50,000,000.
  /// </summary>
  public int MaximumSelectionQueryEntities
  {
    get;
    init;
  } = 250_000;

  /// <summary>
  /// Default 250,000, exactly the untrusted ceiling. The trusted branch requires at least 1, and
  /// Applications sets 10,000,000.
  /// </summary>
  public int MaximumEntityDataPoints { get; init; } =
    250_000;

  /// <summary>
  /// Chooses which range table Validate applies. False, the default, selects the tighter table, and
  /// true selects the wider one and skips the tighter table entirely.
  /// </summary>
  public bool Trusted
  {
    get;
    // The init accessor is internal, so only code in this assembly can set the flag in an object
    // initializer, and elsewhere every new instance stays untrusted. A with-expression on an
    // instance that already has Trusted set, such as Applications, still carries the true value.
    // Record cloning copies the backing field rather than calling this accessor.
    internal init
    {
      // field names the compiler-generated backing field of this property, so the accessor stores
      // the value with no extra check.
      field = value;
    }
  }

  /// <summary>
  /// Built once as a static get-only instance, and since all properties are init-only, every reader
  /// sees the same values. Trusted is set first here, but order inside the initializer does not
  /// matter because no check runs during initialization. Several values equal the trusted ceilings
  /// in Validate: source characters 16,000,000, parse nodes 4,000,000, both depths 512, functions
  /// 16,384, globals 100,000, command arguments 65,536 and selection sets 128. This profile passes
  /// only while those ceilings stay at least that high.
  /// </summary>
  public static CadLispLimits Applications { get; } =
    new()
    {
      Trusted = true,
      MaximumSourceCharacters = 16_000_000,
      MaximumParseNodes = 4_000_000,
      MaximumParseDepth = 512,
      MaximumCallDepth = 512,
      MaximumSteps = 2_000_000_000,
      MaximumNewValues = 500_000_000,
      MaximumRepeat = 100_000_000,
      MaximumFunctions = 16_384,
      MaximumGlobals = 100_000,
      MaximumPersistentNodes = 50_000_000,
      MaximumPersistentCharacters =
        100_000_000,
      MaximumOutputCharacters = 10_000_000,
      MaximumHostOperations = 100_000_000,
      MaximumCommandArguments = 65_536,
      MaximumDuration = TimeSpan.FromHours(4),
      MaximumSelectionMembers = 10_000_000,
      MaximumSelectionSets = 128,
      MaximumSelectionReferences = 50_000_000,
      MaximumSelectionFilters = 1_024,
      MaximumSelectionQueryEntities =
        50_000_000,
      MaximumEntityDataPoints = 10_000_000
    };

  /// <summary>
  /// Checks every property against one of two range tables and returns normally when all pass. At
  /// the first value out of range it throws ArgumentOutOfRangeException, with the record's name as
  /// parameter name and one shared message. Because the message and parameter name are the same for
  /// every check, the exception alone does not say which property failed. The checks only read this
  /// instance and change nothing, so calling it more than once gives the same outcome.
  /// </summary>
  internal void Validate()
  {
    // The trusted table runs first and returns. Without that return, trusted values would also
    // meet the untrusted table, and Applications would fail on its 16,000,000 source characters
    // against the 4,000,000 ceiling.
    if (Trusted)
    {
      // Written as one chain of conditional expressions, where each test either throws through a
      // throw expression or falls through to the next. The final 0 only gives the whole expression
      // a type so it can be assigned to the discard. Tests run in declaration order, so with
      // several bad values the first in the chain throws, though the exception looks the same
      // either way. Several tests here have no upper bound: MaximumSteps and MaximumNewValues only
      // need to be at least 1, and MaximumRepeat only at least 0.
      _ = MaximumSourceCharacters is < 1 or >
        16_000_000
          ? throw new ArgumentOutOfRangeException(
            nameof(CadLispLimits),
            "LISP limits must be positive " +
            "and bounded.")
          : MaximumParseNodes is < 1 or >
            4_000_000
              ? throw new
                ArgumentOutOfRangeException(
                  nameof(CadLispLimits),
                  "LISP limits must be " +
                  "positive and bounded.")
              : MaximumParseDepth is < 1 or >
                512
                  ? throw new
                    ArgumentOutOfRangeException(
                      nameof(
                        CadLispLimits),
                      "LISP limits must be " +
                      "positive and " +
                      "bounded.")
                  : MaximumCallDepth is < 1
                    or > 512
                      ? throw new
                        ArgumentOutOfRangeException(
                          nameof(
                            CadLispLimits),
                          "LISP limits must " +
                          "be positive and " +
                          "bounded.")
                      : MaximumSteps < 1 ||
                        MaximumNewValues < 1
                        ? throw new
                          ArgumentOutOfRangeException(
                            nameof(
                              CadLispLimits),
                            "LISP limits must " +
                            "be positive and " +
                            "bounded.")
                        : MaximumRepeat < 0
                          ? throw new
                            ArgumentOutOfRangeException(
                              nameof(
                                CadLispLimits),
                              "LISP limits " +
                              "must be " +
                              "positive " +
                              "and bounded.")
                          : MaximumFunctions
                            is < 1 or > 16_384
                              ? throw new
                                ArgumentOutOfRangeException(
                                  nameof(
                                    CadLispLimits),
                                  "LISP limits " +
                                  "must be " +
                                  "positive " +
                                  "and " +
                                  "bounded.")
                              : MaximumGlobals
                                is < 1 or >
                                100_000
                                  ? throw new
                                    ArgumentOutOfRangeException(
                                      nameof(
                                        CadLispLimits),
                                      "LISP " +
                                      "limits " +
                                      "must be " +
                                      "positive " +
                                      "and " +
                                      "bounded.")
                                  : MaximumPersistentNodes
                                    < 1 ||
                                    MaximumPersistentCharacters
                                    < 1 ||
                                    MaximumOutputCharacters
                                    < 1 ||
                                    MaximumHostOperations
                                    < 1
                                    ? throw new
                                      ArgumentOutOfRangeException(
                                        nameof(
                                          CadLispLimits),
                                        "LISP " +
                                        "limits " +
                                        "must be " +
                                        "positive " +
                                        "and " +
                                        "bounded.")
                                    : MaximumCommandArguments
                                      is < 1
                                      or >
                                      65_536
                                        ? throw new
                                          ArgumentOutOfRangeException(
                                            nameof(
                                              CadLispLimits),
                                            "LISP " +
                                            "limits " +
                                            "must " +
                                            "be " +
                                            "positive " +
                                            "and " +
                                            "bounded.")
                                        : MaximumDuration <=
                                          TimeSpan.Zero ||
                                          MaximumDuration >
                                          TimeSpan.
                                            FromHours(
                                              24) ||
                                          MaximumSelectionMembers < 1
                                          ? throw new
                                            ArgumentOutOfRangeException(
                                              nameof(
                                                CadLispLimits),
                                              "LISP " +
                                              "limits " +
                                              "must " +
                                              "be " +
                                              "positive " +
                                              "and " +
                                              "bounded.")
                                          : MaximumSelectionSets
                                            is < 1
                                            or > 128
                                              ? throw new
                                                ArgumentOutOfRangeException(
                                                  nameof(
                                                    CadLispLimits),
                                                  "LISP " +
                                                  "limits " +
                                                  "must " +
                                                  "be " +
                                                  "positive " +
                                                  "and " +
                                                  "bounded.")
                                              : MaximumSelectionReferences
                                                < 1 ||
                                                MaximumSelectionFilters
                                                < 1 ||
                                                MaximumSelectionQueryEntities
                                                < 1 ||
                                                MaximumEntityDataPoints
                                                < 1
                                                ? throw new
                                                  ArgumentOutOfRangeException(
                                                    nameof(
                                                      CadLispLimits),
                                                    "LISP " +
                                                    "limits " +
                                                    "must " +
                                                    "be " +
                                                    "positive " +
                                                    "and " +
                                                    "bounded.")
                                                : 0;

      // Ends trusted validation here so that the stricter checks below never see trusted values.
      return;
    }

    // The untrusted table bounds every property on both sides. The default profile passes it with
    // MaximumParseNodes, MaximumNewValues, MaximumSelectionMembers, MaximumSelectionSets,
    // MaximumSelectionReferences, MaximumSelectionFilters and MaximumEntityDataPoints at their
    // ceilings. As a worked case, a default instance copied with MaximumSteps = 20,000,000 passes
    // the first four checks (source characters 1,000,000, parse nodes 100,000, parse depth 128,
    // call depth 64). It then throws at the steps test, since 20,000,000 exceeds 10,000,000.
    _ = MaximumSourceCharacters is < 1 or >
      4_000_000
        ? throw new ArgumentOutOfRangeException(
          nameof(CadLispLimits),
          "LISP limits must be positive and " +
          "bounded.")
        : MaximumParseNodes is < 1 or >
          100_000
            ? throw new
              ArgumentOutOfRangeException(
                nameof(CadLispLimits),
                "LISP limits must be positive " +
                "and bounded.")
            : MaximumParseDepth is < 1 or >
              256
                ? throw new
                  ArgumentOutOfRangeException(
                    nameof(CadLispLimits),
                    "LISP limits must be " +
                    "positive and bounded.")
                : MaximumCallDepth is < 1 or >
                  128
                    ? throw new
                      ArgumentOutOfRangeException(
                        nameof(
                          CadLispLimits),
                        "LISP limits must be " +
                        "positive and bounded.")
                    : MaximumSteps is < 1 or >
                      10_000_000
                        ? throw new
                          ArgumentOutOfRangeException(
                            nameof(
                              CadLispLimits),
                            "LISP limits must " +
                            "be positive and " +
                            "bounded.")
                        : MaximumNewValues is < 1
                          or > 100_000
                            ? throw new
                              ArgumentOutOfRangeException(
                                nameof(
                                  CadLispLimits),
                                "LISP limits " +
                                "must be " +
                                "positive and " +
                                "bounded.")
                            : MaximumRepeat is < 0
                              or > 100_000
                                ? throw new
                                  ArgumentOutOfRangeException(
                                    nameof(
                                      CadLispLimits),
                                    "LISP limits " +
                                    "must be " +
                                    "positive and " +
                                    "bounded.")
                                : MaximumFunctions
                                  is < 1 or >
                                  4_096
                                    ? throw new
                                      ArgumentOutOfRangeException(
                                        nameof(
                                          CadLispLimits),
                                        "LISP " +
                                        "limits " +
                                        "must be " +
                                        "positive " +
                                        "and " +
                                        "bounded.")
                                    : MaximumGlobals
                                      is < 1 or >
                                      10_000
                                        ? throw new
                                          ArgumentOutOfRangeException(
                                            nameof(
                                              CadLispLimits),
                                            "LISP " +
                                            "limits " +
                                            "must be " +
                                            "positive " +
                                            "and " +
                                            "bounded.")
                                        : MaximumPersistentNodes
                                          is < 1 or >
                                          1_000_000
                                            ? throw new
                                              ArgumentOutOfRangeException(
                                                nameof(
                                                  CadLispLimits),
                                                "LISP " +
                                                "limits " +
                                                "must " +
                                                "be " +
                                                "positive " +
                                                "and " +
                                                "bounded.")
                                            : MaximumPersistentCharacters
                                              is < 1
                                              or >
                                              4_000_000
                                                ? throw new
                                                  ArgumentOutOfRangeException(
                                                    nameof(
                                                      CadLispLimits),
                                                    "LISP " +
                                                    "limits " +
                                                    "must " +
                                                    "be " +
                                                    "positive " +
                                                    "and " +
                                                    "bounded.")
                                                : MaximumOutputCharacters
                                                  is <
                                                  1 or
                                                  > 1_000_000
                                                    ? throw new
                                                      ArgumentOutOfRangeException(
                                                        nameof(
                                                          CadLispLimits),
                                                        "LISP " +
                                                        "limits " +
                                                        "must " +
                                                        "be " +
                                                        "positive " +
                                                        "and " +
                                                        "bounded.")
                                                    : MaximumHostOperations
                                                      is < 1
                                                      or >
                                                      10_000
                                                        ? throw new
                                                          ArgumentOutOfRangeException(
                                                            nameof(
                                                              CadLispLimits),
                                                            "LISP " +
                                                            "limits " +
                                                            "must " +
                                                            "be " +
                                                            "positive " +
                                                            "and " +
                                                            "bounded.")
                                                        : MaximumCommandArguments
                                                          is <
                                                          1 or
                                                          > 4_096
                                                            ? throw new
                                                              ArgumentOutOfRangeException(
                                                                nameof(
                                                                  CadLispLimits),
                                                                "LISP " +
                                                                "limits " +
                                                                "must " +
                                                                "be " +
                                                                "positive " +
                                                                "and " +
                                                                "bounded.")
                                                            : MaximumDuration <=
                                                              TimeSpan.
                                                                Zero ||
                                                              MaximumDuration >
                                                              TimeSpan.
                                                                FromSeconds(
                                                                  30)
                                                              ? throw new
                                                                ArgumentOutOfRangeException(
                                                                  nameof(
                                                                    CadLispLimits),
                                                                  "LISP " +
                                                                  "limits " +
                                                                  "must " +
                                                                  "be " +
                                                                  "positive " +
                                                                  "and " +
                                                                  "bounded.")
                                                              : MaximumSelectionMembers
                                                                is < 1
                                                                or >
                                                                65_536
                                                                  ? throw new
                                                                    ArgumentOutOfRangeException(
                                                                      nameof(
                                                                        CadLispLimits),
                                                                      "LISP " +
                                                                      "limits " +
                                                                      "must " +
                                                                      "be " +
                                                                      "positive " +
                                                                      "and " +
                                                                      "bounded.")
                                                                  : MaximumSelectionSets
                                                                    is < 1
                                                                    or >
                                                                    32
                                                                      ? throw new
                                                                        ArgumentOutOfRangeException(
                                                                          nameof(
                                                                            CadLispLimits),
                                                                          "LISP " +
                                                                          "limits " +
                                                                          "must " +
                                                                          "be " +
                                                                          "positive " +
                                                                          "and " +
                                                                          "bounded.")
                                                                      : MaximumSelectionReferences
                                                                        is < 1
                                                                        or >
                                                                        100_000
                                                                          ? throw new
                                                                            ArgumentOutOfRangeException(
                                                                              nameof(
                                                                                CadLispLimits),
                                                                              "LISP " +
                                                                              "limits " +
                                                                              "must " +
                                                                              "be " +
                                                                              "positive " +
                                                                              "and " +
                                                                              "bounded.")
                                                                          : MaximumSelectionFilters
                                                                            is < 1
                                                                            or >
                                                                            32
                                                                              ? throw
new
                                                                                ArgumentOutOfRangeException
(
                                                                                  nameof(
                                                                                    CadLispLimits),
                                                                                  "LISP " +
                                                                                  "limits " +
                                                                                  "must " +
                                                                                  "be " +
                                                                                  "positive " +
                                                                                  "and " +
                                                                                  "bounded.")
                                                                              : MaximumSelectionQueryEntities
                                                                                is
                                                                                < 1
                                                                                or
                                                                                >
                                                                                1_000_000
                                                                                  ?
throw
                                                                                    new
ArgumentOutOfRangeException
(
                                                                                      nameof(
                                                                                        CadLispLimits),
                                                                                      "LISP " +
                                                                                      "limits " +
                                                                                      "must " +
                                                                                      "be " +
                                                                                      "positive " +
                                                                                      "and " +
                                                                                      "bounded.")
                                                                                  : MaximumEntityDataPoints
                                                                                    is
                                                                                    < 1
                                                                                    or
                                                                                    >
                                                                                    250_000
                                                                                      ?
throw
                                                                                        new
ArgumentOutOfRangeException
(
                                                                                          nameof(
                                                                                            CadLispLimits),
                                                                                          "LISP " +
                                                                                          "limits " +
                                                                                          "must " +
                                                                                          "be " +
                                                                                          "positive " +
                                                                                          "and " +
                                                                                          "bounded.")
                                                                                      : 0;
  }
}
