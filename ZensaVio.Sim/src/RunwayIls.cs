namespace ZensaVio.Sim
{
    /// <summary>
    /// Représente les informations ILS d'une piste d'atterrissage
    /// </summary>
    /// <param name="Runway">Identifiant de la piste (ex: "09L", "27R")</param>
    /// <param name="Ident">Identifiant de l'ILS (ex: "ILS", "ILS-09L")</param>
    /// <param name="FreqMhz">Fréquence de l'ILS en MHz</param>
    /// <param name="CourseRaw">Cap magnétique de la piste brut (en degrés)</param>
    /// <param name="MagVar">Variation magnétique à l'aéroport (en degrés)</param>
    /// <param name="GsAngle">Angle de la pente de descente (Glide Slope) en degrés</param>
    /// <param name="RunwayNumber">Numéro de la piste (ex: 9 pour "09L", 27 pour "27R")</param>
    public sealed record RunwayIls(
        string Runway,
        string Ident,
        double FreqMhz,
        double CourseRaw,
        double MagVar,
        double GsAngle,
        int RunwayNumber)
    {
        /// <summary>
        /// Cap magnétique de la piste, cap brut ramené entre 0 et 360 degrés
        /// </summary>
        public double CourseMag => (CourseRaw % 360.0 + 360.0) % 360.0;
    }
}
