using System.Collections.Generic;

namespace CalteVel.Model
{
    /// <summary>
    /// The site's catalogue of search criteria, read once after sign-in.
    /// </summary>
    public class FullSearch
    {
        public SupplierSection SupplierSection { get; set; }
        public DepartmentSection DepartmentSection { get; set; }
        public DisciplineSection DisciplineSection { get; set; }
        public Classifications Classifications { get; set; }
        public PackageSection PackageSection { get; set; }
        public FormatsSection FormatsSection { get; set; }
        public List<FileType> FileTypeSection { get; set; }
    }

    public class SupplierSection
    {
        public List<Supplier> suppliers { get; set; }
    }

    public class DepartmentSection
    {
        public List<DepartmentCode> departmentcode { get; set; }
        public List<RoomDatasheet> roomdatasheets { get; set; }
    }

    public class DisciplineSection
    {
        public List<DisciplineType> disciplinetypes { get; set; }
    }

    public class Classifications
    {
        public List<ClassificationPrimary> primary { get; set; }
    }

    public class PackageSection
    {
        public List<Package> packages { get; set; }
    }

    public class FormatsSection
    {
        public List<Format> formats { get; set; }
    }

    public class Supplier
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class Format
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class Series
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class Package
    {
        public string name { get; set; }
        public string id { get; set; }
        public List<Series> series { get; set; }
    }

    public class Department
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class DepartmentCode
    {
        public string name { get; set; }
        public string id { get; set; }
        public List<Department> departments { get; set; }
    }

    public class RoomDatasheet
    {
        public string name { get; set; }
        public string itemid { get; set; }
        public string departmentid { get; set; }
    }

    public class Discipline
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class DisciplineType
    {
        public string name { get; set; }
        public string id { get; set; }
        public List<Discipline> disciplines { get; set; }
    }

    public class ClassificationTertiary
    {
        public string name { get; set; }
        public string id { get; set; }
    }

    public class ClassificationSecondary
    {
        public string name { get; set; }
        public string id { get; set; }
        public List<ClassificationTertiary> tertiary { get; set; }
    }

    public class ClassificationPrimary
    {
        public string name { get; set; }
        public string id { get; set; }
        public List<ClassificationSecondary> secondary { get; set; }
    }

    public class FileType
    {
        public string name { get; set; }
        public bool ischecked { get; set; }
    }
}
