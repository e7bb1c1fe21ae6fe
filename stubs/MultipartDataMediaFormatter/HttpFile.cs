// Stand-in for MultipartDataMediaFormatter (not served here): the file part of a multipart form.
namespace MultipartDataMediaFormatter.Infrastructure
{
    public class HttpFile
    {
        public string FileName { get; set; }
        public string MediaType { get; set; }
        public byte[] Buffer { get; set; }
    }
}
