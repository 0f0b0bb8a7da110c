namespace SoltaDex
{
    // Новость из news.json
    // A news item from news.json
    public class News
    {
        public string ImgUrl { get; set; } = "";
        public string Link { get; set; } = "";
        public string Title { get; set; } = "";
        public string Desc { get; set; } = "";
    }
}
