/*
 * Plain settable data holder for an object's path, name and class type.
 */
namespace AdsLib
{
    public class ObjectInfo
    {
        public string AdsPath { get; set; }

        public string Name { get; set; }

        public string ClassType { get; set; }
    }
}
