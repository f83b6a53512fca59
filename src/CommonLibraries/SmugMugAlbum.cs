/*
 * Carries an album's name, API Uri and web address between calls.
 */
namespace CommonLibraries {
    public class SmugMugAlbum {
        public string Name { get; set; }
        public string Uri { get; set; }
        public string WebUrl { get; set; }
    }
}
