/*
 * Stand-in for Unity's UI Image, which needs a renderer: it only holds its sprite.
 */
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }

        // Its object is made with a RectTransform, as every UI object is.
        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }
    }
}
