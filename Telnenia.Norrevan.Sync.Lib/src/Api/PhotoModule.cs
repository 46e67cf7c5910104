namespace Telnenia.Norrevan.Api.Models.V1.PhotoModule.Entities
{
    /// <summary>
    /// Foto de um registro (RowId), dentro da pasta Parent.
    /// </summary>
    public class PhotoDTO
    {
        public int Id { get; set; }
        public int RowId { get; set; }
        public long Epochstamp { get; set; }
        public string Name { get; set; }
        public int Parent { get; set; }
    }

    /// <summary>
    /// Pasta de fotos de um registro; Parent 0 é a raiz.
    /// </summary>
    public class PhotoFolderDTO
    {
        public int Id { get; set; }
        public int RowId { get; set; }
        public int Parent { get; set; }
        public long Epochstamp { get; set; }
        public string Name { get; set; }
    }
}
