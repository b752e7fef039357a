namespace MelraNo.Core.Onboarding;

/// <summary>Un tour guidato di una pagina (route) con i suoi passi.</summary>
public sealed record TutorialTour(string Id, string Route, IReadOnlyList<TutorialStep> Steps);

/// <summary>Un passo: l'id dell'elemento cui si aggancia e la chiave del testo.</summary>
public sealed record TutorialStep(string Anchor, string TextKey);
