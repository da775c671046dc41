using System;

namespace MelriLix.Core.Exceptions
{
    /// <summary>
    /// Levée quand l'accès à une fonctionnalité est refusé (mode démo, absence de validateur,
    /// licence insuffisante, vérification serveur impossible).
    /// Le champ <see cref="Exception.Message"/> contient le message localisé prêt à afficher à l'utilisateur.
    /// La raison structurée est exposée par <see cref="Reason"/> pour permettre aux appelants qui testent
    /// une capacité (tooltip XAML, état de bouton) de choisir un message différent du message affiché
    /// dans une exception levée (ex: afficher "Fonctionnalité Pro requise" dans un tooltip mais utiliser
    /// le message localisé Monetisation_FeatureDisabled_Generic lors de l'invocation).
    /// </summary>
    [Serializable]
    public class FeatureAccessDeniedException : Exception
    {
        /// <summary>
        /// Identifiant stable de la fonctionnalité (ex: "exports.pdf-report", "ai.prediction").
        /// </summary>
        public string FeatureName { get; }

        /// <summary>
        /// Raison structurée du refus, utilisable indépendamment du message textuel localisé
        /// pour brancher un comportement différent (UI banner, log, code erreur distant).
        /// </summary>
        public FeatureDenialReason Reason { get; }

        /// <summary>
        /// The message is expected to be already localised, because it is shown to the user as is.
        /// </summary>
        public FeatureAccessDeniedException(string featureName, FeatureDenialReason reason, string localizedMessage)
            : base(localizedMessage)
        {
            // FeatureName and Reason are set independently of the message, so callers can branch
            // on them without parsing text.
            FeatureName = featureName;
            Reason = reason;
        }

        /// <summary>
        /// This constructor is used when the denial comes from a failed check. The inner exception
        /// keeps the cause, and Reason stays the value to branch on.
        /// </summary>
        public FeatureAccessDeniedException(string featureName, FeatureDenialReason reason, string localizedMessage, Exception inner)
            : base(localizedMessage, inner)
        {
            FeatureName = featureName;
            Reason = reason;
        }
    }
}
