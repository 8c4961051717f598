/*
 * Builds untyped DataSet schemas from compact column spec strings: table_maker turns each spec
 * into typed columns, adds the table to its set, and then links tables by named relations that
 * carry no constraints. DataSet1 holds menus, menu grids, register rows with their combo, led, bit
 * and calibration details; device_table chains device name, modification, version and register
 * table name; SearchDeviceDS holds search results. Every constructor adds all its tables before
 * any relation, because add_relation finds tables by name. The table properties fetch tables by
 * name on each read.
 */
using System;
using System.Data;

namespace test19xx.datasets
{
    /// <summary>
    /// Создание таблиц наборов данных по списку столбцов "имя[:тип] ..." (без типа - строка)
    /// </summary>
    static class table_maker
    {
        /// <summary>
        /// Splits the spec on single spaces and adds one column per piece, e.g. "id:Int32 Name"
        /// gives an Int32 column id and a string column Name; the same table is returned after it
        /// joins ds.
        /// </summary>
        public static DataTable add_table(DataSet ds, DataTable table, string columns)
        {
            foreach (string column in columns.Split(' '))
            {
                string[] name_type = column.Split(':');
                // The part after the colon must be a short System type name such as Int32 or
                // Boolean, because "System." is prefixed before the lookup.
                table.Columns.Add(name_type[0], name_type.Length > 1 ? Type.GetType("System." + name_type[1]) : typeof(string));
            }
            ds.Tables.Add(table);
            return table;
        }

        /// <summary>
        /// The relation is named parent_child, e.g. "MainMenu_SubMenu1", so a second relation
        /// between the same two tables would collide; false creates no unique or foreign key
        /// constraints, so child ids need not match any parent row.
        /// </summary>
        public static void add_relation(DataSet ds, string parent, string parent_column, string child, string child_column)
        {
            ds.Relations.Add(parent + "_" + child, ds.Tables[parent].Columns[parent_column], ds.Tables[child].Columns[child_column], false);
        }
    }

    /// <summary>
    /// Таблица меню с числом страниц
    /// </summary>
    public class MenuTable : DataTable
    {
        public MenuTable(string name) : base(name) { }

        /// <summary>
        /// Row count of the table, which the class summary treats as the number of pages.
        /// </summary>
        public int Count
        {
            get { return Rows.Count; }
        }
    }

    /// <summary>
    /// Таблица регистров прибора: меню, страницы, регистры, биты, калибровки
    /// </summary>
    public class DataSet1 : DataSet
    {
        /// <summary>
        /// Shared by the three grid tables: a row number plus five string cells, each table
        /// prefixing its own parent id column.
        /// </summary>
        const string grid_columns = "column_number:Int32 column0 column1 column2 column3 column4";

        public DataSet1()
        {
            DataSetName = "DataSet1";
            table_maker.add_table(this, new DataTable("MainMenu"), "id:Int32 Name Tag IsSelected:Boolean FR:Boolean");
            table_maker.add_table(this, new DataTable("SubMenu1"), "id:Int32 MainMenuId:Int32 Name Tag IsSelected:Boolean");
            // Created as MenuTable rather than DataTable so that the cast in the SubMenu2 property
            // succeeds.
            table_maker.add_table(this, new MenuTable("SubMenu2"), "id:Int32 Name Tag IsSelected:Boolean");
            table_maker.add_table(this, new DataTable("MainMenuGrid"), "MainMenuId:Int32 " + grid_columns);
            table_maker.add_table(this, new DataTable("SubMenu1Grid"), "SubMenu1Id:Int32 " + grid_columns);
            table_maker.add_table(this, new DataTable("SubMenu2Grid"), "SubMenu2Id:Int32 " + grid_columns);
            table_maker.add_table(this, new DataTable("MainDT"), "id:Int32 reg_name reg_adr reg_type reg_write:Boolean var_type var_property var_specs value value_copy value_float min_value max_value");
            table_maker.add_table(this, new DataTable("combo_mt"), "MDTId:Int32 data");
            table_maker.add_table(this, new DataTable("led_mt"), "MDTId:Int32 bit0s bit1s bit2s bit3s bit4s bit5s bit6s bit7s bit8s bit9s bit10s bit11s bit12s bit13s bit14s bit15s");
            table_maker.add_table(this, new DataTable("BitsGrid"), "type MDTId:Int32 bitnumber bitn bitp ncol:Int32 nrow:Int32");
            // MDTId has no type suffix here, so unlike the other MDTId columns it is a string, and
            // no relation below ties CalibDT to MainDT.
            table_maker.add_table(this, new DataTable("CalibDT"), "MDTId points_number points_ready reciproc:Boolean status save_bool:Boolean p0 p1 p2 p3 p4 p5 p0s p1s p2s p3s p4s p5s k0 k1 k2 k3 k4 k5 k0id k1id k2id k3id k4id k5id");
            // SubMenu1 hangs under MainMenu, each menu level owns its own grid, and the combo, led
            // and bit tables hang under MainDT rows.
            table_maker.add_relation(this, "MainMenu", "id", "SubMenu1", "MainMenuId");
            table_maker.add_relation(this, "MainMenu", "id", "MainMenuGrid", "MainMenuId");
            table_maker.add_relation(this, "SubMenu1", "id", "SubMenu1Grid", "SubMenu1Id");
            table_maker.add_relation(this, "SubMenu2", "id", "SubMenu2Grid", "SubMenu2Id");
            table_maker.add_relation(this, "MainDT", "id", "combo_mt", "MDTId");
            table_maker.add_relation(this, "MainDT", "id", "led_mt", "MDTId");
            table_maker.add_relation(this, "MainDT", "id", "BitsGrid", "MDTId");
        }

        /// <summary>
        /// Only five of the eleven tables have properties; the rest are reached through Tables by
        /// name.
        /// </summary>
        public DataTable MainMenu { get { return Tables["MainMenu"]; } }
        public DataTable SubMenu1 { get { return Tables["SubMenu1"]; } }
        public MenuTable SubMenu2 { get { return (MenuTable)Tables["SubMenu2"]; } }
        public DataTable MainDT { get { return Tables["MainDT"]; } }
        public DataTable CalibDT { get { return Tables["CalibDT"]; } }
    }

    /// <summary>
    /// Список приборов: название, модификация, версия ПО и их таблица регистров
    /// </summary>
    public class device_table : DataSet
    {
        public device_table()
        {
            DataSetName = "device_table";
            table_maker.add_table(this, new DataTable("device_name"), "id:Int32 name");
            table_maker.add_table(this, new DataTable("device_mod"), "id:Int32 device_name_id:Int32 mod");
            table_maker.add_table(this, new DataTable("device_ver"), "id:Int32 device_mod_id:Int32 version");
            table_maker.add_table(this, new DataTable("device_reg_table"), "device_ver_id:Int32 table_name");
            // Each name row owns modification rows, each modification owns version rows, and each
            // version owns register table name rows.
            table_maker.add_relation(this, "device_name", "id", "device_mod", "device_name_id");
            table_maker.add_relation(this, "device_mod", "id", "device_ver", "device_mod_id");
            table_maker.add_relation(this, "device_ver", "id", "device_reg_table", "device_ver_id");
        }

        public DataTable device_name { get { return Tables["device_name"]; } }
        public DataTable device_mod { get { return Tables["device_mod"]; } }
        public DataTable device_ver { get { return Tables["device_ver"]; } }
    }

    /// <summary>
    /// Найденные при полном поиске устройства
    /// </summary>
    public class SearchDeviceDS : DataSet
    {
        public SearchDeviceDS()
        {
            DataSetName = "SearchDeviceDS";
            // No column has a type suffix, so Baudrate, Parity and Address are stored as strings.
            table_maker.add_table(this, new DataTable("SDT"), "Concate Baudrate Parity Address");
        }

        public DataTable SDT { get { return Tables["SDT"]; } }
    }
}
