/*
 * Event level; DataDogService lower-cases the name and sends "info" or "error".
 */
namespace SEA.App.Models
{
    public enum DataDogType
    {
        Info,
        Error
    }
}
