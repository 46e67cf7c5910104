using System.Collections.Generic;

namespace Telnenia.Norrevan.Api.Models.V1.FeatureModule.Entities
{
    /// <summary>
    /// Feição resumida, como listada pelo serviço.
    /// </summary>
    public class FeatureSTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Feição completa: tipo de geometria (POINT, POLYLINE ou POLYGON) e colunas.
    /// </summary>
    public class FeatureDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string GeomType { get; set; }
        public List<FeatureColumnDTO> Columns { get; set; }
    }

    /// <summary>
    /// Coluna de atributo; Type é S (texto), N (número), D (data dd/MM/yyyy) ou B (booleano).
    /// </summary>
    public class FeatureColumnDTO
    {
        public int Order { get; set; }
        public string Alias { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
