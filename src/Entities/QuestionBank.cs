namespace DataLayer.Entities
{
    /// <summary>
    /// A question of an organisation (ParentId) in a test (TestTypeId).
    /// </summary>
    public class QuestionBank
    {
        public int QId { get; set; }
        public Guid ParentId { get; set; }
        public int TestTypeId { get; set; }
        public bool IsTestActive { get; set; }
        public bool IsAdvanceTest { get; set; }
    }
}
