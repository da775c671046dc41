namespace MelriLix.Core.Models
{
    /// <summary>
    /// Source du lien créé entre une tâche et un élément
    /// </summary>
    public enum LinkSource
    {
        /// <summary>Lien créé automatiquement par le système</summary>
        Automatic,

        /// <summary>Lien créé manuellement par l'utilisateur</summary>
        Manual
    }
}
