namespace Telnenia.Norrevan.Api.Models.V1.LinkModule.Entities
{
    /// <summary>
    /// Link de um registro (RowId) da feição.
    /// </summary>
    public class LinkDTO
    {
        public int Id { get; set; }
        public int RowId { get; set; }
        public long Epochstamp { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
