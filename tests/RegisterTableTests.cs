/*
 * Parses the device_tables resource into a device_table dataset and follows name, modification and
 * version rows to a register-table name for each listed device. The tests then load each named
 * table into DataSet1 and check the links between menu pages, grid rows, MainDT, combo, led,
 * bits-grid and calibration rows.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Xml.Linq;
using test19xx.datasets;
using Xunit;

public class RegisterTableTests
{
    /// <summary>
    /// Each id is name-mod-version. Each part is matched with Contains, and Single fails the walk
    /// when no row, or more than one row, contains it.
    /// </summary>
    static readonly string[] devices = { "1921-0-0", "1922-0-0", "1923-0-0", "1924-0-0", "1931-0-0", "1932-0-0", "1951-0-0", "1952-0-0", "1953-0-0", "1961-0-0", "1962-0-0" };

    // as MainWindow.read_table finds a resource: by enumerating the resource set
    static string Resource(string key)
    {
        // Returns null when no entry has the key, which the first test asserts against.
        ResourceSet set = test19xx.Properties.Resources.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);
        foreach (DictionaryEntry entry in set)
        {
            if (entry.Key.ToString() == key)
            {
                return entry.Value.ToString();
            }
        }
        return null;
    }

    // read_table's walk: name, modification, version (rows indexed by id), register table
    static IEnumerable<string> TableNames()
    {
        device_table dt = new device_table();
        dt.ReadXml(XDocument.Parse(Resource("device_tables")).CreateReader());
        foreach (string device in devices)
        {
            string[] id = device.Split('-');
            DataRow name = dt.device_name.Rows.Cast<DataRow>().Single(r => r["name"].ToString().Contains(id[0]));
            DataRow mod = dt.device_name.Rows[(int)name["id"]].GetChildRows(dt.Relations["device_name_device_mod"]).Single(r => r["mod"].ToString().Contains(id[1]));
            DataRow ver = dt.device_mod.Rows[(int)mod["id"]].GetChildRows(dt.Relations["device_mod_device_ver"]).Single(r => r["version"].ToString().Contains(id[2]));
            // Takes the first register-table child of the version; a version without one throws.
            yield return dt.device_ver.Rows[(int)ver["id"]].GetChildRows(dt.Relations["device_ver_device_reg_table"])[0]["table_name"].ToString();
        }
    }

    [Fact]
    public void Each_listed_device_resolves_to_a_shipped_register_table()
    {
        List<string> names = TableNames().ToList();

        Assert.Equal(devices.Length, names.Count);
        // Register tables are stored under their name prefixed with an underscore.
        Assert.All(names, name => Assert.NotNull(Resource("_" + name)));
    }

    [Fact]
    public void Register_table_gives_the_rows_that_the_form_builder_follows()
    {
        foreach (string name in TableNames().Distinct())
        {
            DataSet1 ds = new DataSet1();
            ds.ReadXml(XDocument.Parse(Resource("_" + name)).CreateReader());

            // Ids must equal row positions, because the checks below find MainDT rows by indexing
            // Rows with an id.
            Assert.All(ds.MainDT.Rows.Cast<DataRow>(), (row, i) => Assert.Equal(i, (int)row["id"]));
            Assert.Contains(ds.MainMenu.Rows.Cast<DataRow>(), r => r.GetChildRows(ds.Relations["MainMenu_SubMenu1"]).Length > 0);
            List<DataRow> grid = new List<DataRow>();
            foreach (string menu in new[] { "MainMenu", "SubMenu1", "SubMenu2" })
            {
                foreach (DataRow page in ds.Tables[menu].Rows)
                {
                    DataRow[] rows = page.GetChildRows(ds.Relations[menu + "_" + menu + "Grid"]);
                    Assert.NotEmpty(rows);
                    grid.AddRange(rows);
                }
            }
            // Each grid row has cells column0 to column4. A cell that splits on ';' into exactly
            // six fields is a control: field 0 is a MainDT row index and field 1 is its kind, so a
            // cell starting 12;combobox points at MainDT row 12.
            string[][] controls = grid.SelectMany(r => Enumerable.Range(0, 5).Select(c => r["column" + c].ToString().Split(';'))).Where(c => c.Length == 6).ToArray();
            Dictionary<string, string> relation = new Dictionary<string, string> { { "combobox", "MainDT_combo_mt" }, { "led", "MainDT_led_mt" }, { "checked button", "MainDT_led_mt" }, { "bitsgrid", "MainDT_BitsGrid" } };
            // All four kinds must occur in every table; checked button uses the same relation as
            // led.
            Assert.All(relation.Keys, control => Assert.Contains(controls, c => c[1] == control));
            foreach (string[] control in controls.Where(c => relation.ContainsKey(c[1])))
            {
                Assert.NotEmpty(ds.MainDT.Rows[int.Parse(control[0])].GetChildRows(ds.Relations[relation[control[1]]]));
            }

            DataRow calib = Assert.Single(ds.CalibDT.Rows.Cast<DataRow>());
            // The single CalibDT row holds MainDT indexes in MDTId, k0id and k1id, and each must
            // name a float register.
            Assert.All(new[] { "MDTId", "k0id", "k1id" }, column => Assert.Equal("float", ds.MainDT.Rows[int.Parse(calib[column].ToString())]["var_type"]));
        }
    }
}
