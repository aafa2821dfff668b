/*
 * Builds the admin page's views at run time inside UpdatePanel1. Each view is a Panel whose first
 * control is its title label, with texts taken by id from a German/English table. Buttons steer
 * the page by writing a code into HiddenFieldfunction on the client before they post back, and the
 * login and denied views arm Timer1. The administration view reads queues, members and users in
 * three queries and builds its list boxes from them in memory.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.Win32;

/// <summary>
/// The views the admin page shows in UpdatePanel1 (login, denied, queue wizard, administration) and their texts.
/// The wizard steps are shells: the page's navigation (HiddenFieldfunction) between them, without the steps' content.
/// </summary>
public partial class adminvg
{
    /// <summary>
    /// Index 0 holds the German text and index 1 the English; text 7 keeps a {0} for the step
    /// number.
    /// </summary>
    private static readonly Dictionary<int, string[]> Texts = new Dictionary<int, string[]>
    {
        // id: { German, English }
        { 1, new[] { "VisualGroups Administration", "VisualGroups administration" } },
        { 2, new[] { "Benutzername", "User name" } },
        { 3, new[] { "Kennwort", "Password" } },
        { 4, new[] { "Anmelden", "Log in" } },
        { 5, new[] { "Anmeldung abgelehnt.", "Login denied." } },
        { 6, new[] { "Systemfehler, Anmeldung abgelehnt.", "System error, login denied." } },
        { 7, new[] { "Warteschlangen-Assistent, Schritt {0} von 7", "Queue wizard, step {0} of 7" } },
        { 8, new[] { "Zurück", "Back" } },
        { 9, new[] { "Weiter", "Next" } },
        { 10, new[] { "Neue Warteschlange", "New queue" } },
        { 11, new[] { "Mitglieder", "Members" } },
        { 12, new[] { "Verfügbare Benutzer", "Available users" } },
        { 323, new[] { "Es sind mehr Warteschlangen aktiv als Warteschlangen lizenziert sind.", "More queues are active than queues are licensed." } },
        { 440, new[] { "Es sind Standard- und Enhanced-Lizenzen zugleich vergeben.", "Standard and Enhanced licences are both assigned." } },
    };

    /// <summary>The text of the id in the page's language (German while the German flag is selected).</summary>
    private string get_tekst(int id)
    {
        string[] text;
        if (!Texts.TryGetValue(id, out text))
            return string.Empty;
        // The language follows the flag image currently shown, not get_language; any URL but the
        // selected German flag gives English, and an unknown id gives an empty string.
        return text[germanflag.ImageUrl == "images/german_selected.png" ? 0 : 1];
    }

    /// <summary>The language of the page: 0 German, 1 English; the user's "language" setting, else the browser's.</summary>
    private int get_language()
    {
        try
        {
            // A missing key or value falls through to the browser; a registry error or a value
            // Convert.ToInt32 rejects is logged and does the same. A stored number is returned as
            // it is, even outside 0 and 1.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Velvodex\\VisualGroups"))
            {
                object value = key?.GetValue("language");
                if (value != null)
                    return Convert.ToInt32(value);
            }
        }
        catch (Exception ex)
        {
            VGglobal.global_log_to_file("admin", String.Format("Error in get_language {0}", ex.Message), 576, LogLevelDebug);
        }
        string[] languages = Request.UserLanguages;
        // Only the first preferred language counts: "de-DE" gives 0, "en-US" or no header gives 1.
        return languages != null && languages.Length > 0 && languages[0].StartsWith("de", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    private Panel new_view(string id, int title)
    {
        Panel view = new Panel { ID = id };
        // The title label must stay the view's first control: create_wizard_part rewrites it
        // through Controls[0].
        view.Controls.Add(new Label { Text = get_tekst(title) });
        view.Controls.Add(new Literal { Text = "<br />" });
        UpdatePanel1.ContentTemplateContainer.Controls.Add(view);
        return view;
    }

    /// <summary>Login with the user's Velvodex account (checked by the REST login); the next tick shows the state it gives.</summary>
    private void create_login_panel()
    {
        Panel view = new_view("loginpanel", 1);
        TextBox username = new TextBox { ID = "loginusername", ToolTip = get_tekst(2) };
        TextBox password = new TextBox { ID = "loginpassword", ToolTip = get_tekst(3), TextMode = TextBoxMode.Password };
        Button login = new Button { ID = "loginbutton", Text = get_tekst(4) };
        login.Click += (sender, e) =>
        {
            // The name is trimmed but the password is used as typed; an empty name is refused
            // before the REST check runs.
            bool allowed = username.Text.Trim().Length > 0 && VGglobal.check_velvodex_userlogin("admin", username.Text.Trim(), password.Text);
            VGglobal.global_log_to_file("admin", String.Format("Login of {0}: {1}", username.Text.Trim(), allowed), 3110);
            Session["userstate"] = allowed ? 3 : 2;
            if (allowed)
            {
                Session["Username"] = username.Text.Trim();
                // These session values are the credentials session_libmanager later sends to the
                // CDS.
                Session["password"] = password.Text;
                Session["queuecreator"] = 1;
            }
            Timer1.Interval = 200;
            Timer1.Enabled = true;
            UpdatePanel1.Update();
        };
        view.Controls.Add(username);
        view.Controls.Add(password);
        view.Controls.Add(login);
    }

    private void create_login_denied(bool systemerror)
    {
        new_view("deniedpanel", systemerror ? 6 : 5);
        // The denial stays on screen until the timer ticks after three seconds.
        Timer1.Interval = 3000;
        Timer1.Enabled = true;
    }

    /// <summary>Step 1 to 7 of the queue wizard: Back and Next post "step-" / "step+" in HiddenFieldfunction.</summary>
    private void create_wizard_part(int step, bool forward)
    {
        Panel view = new_view("wizardpanel", 7);
        ((Label)view.Controls[0]).Text = String.Format(get_tekst(7), step);
        // Step 1 has no Back; on step 3 the buttons post "3-" and "3+".
        if (step > 1)
            view.Controls.Add(navigation_button("wizardback", 8, step + "-"));
        view.Controls.Add(navigation_button("wizardnext", 9, step + "+"));
    }

    /// <summary>
    /// The administration view: the active queues, each with the double panel of its members (svg_ta_queuemembers, by
    /// userid) and the Velvodex users that can join it (by swyxuserid), which add_in_doublepanel and
    /// remove_in_doublepanel change; a new queue starts the wizard at step 1.
    /// </summary>
    private void create_administrative_tool(int view)
    {
        Panel panel = new_view("adminpanel", 1);
        // New queue uses the same code form as Next, with step 0.
        panel.Controls.Add(navigation_button("newqueue", 10, "0+"));
        try
        {
            using (SqlConnection conn = new SqlConnection(VGglobal.get_registry_generalconnectionstring("admin")))
            {
                conn.Open();
                // A queue without a matching svg_ta_swyxusers row gets an empty label, since
                // Convert.ToString turns DBNull into an empty string.
                List<object[]> queues = read_rows(conn, "select q.queuenameid, s.swyxusername from svg_ta_queuenames q left join svg_ta_swyxusers s on s.swyxuserid = q.swyxuserid where q.active = 1 order by q.queuenameid");
                List<object[]> members = read_rows(conn, "select m.queuenameid, u.userid, u.swyxuserid, u.name from svg_ta_queuemembers m inner join svg_ta_users u on u.userid = m.userid where u.active = 1 order by u.name");
                // Users already serving as a queue's own user are never offered as members.
                List<object[]> users = read_rows(conn, "select swyxuserid, swyxusername from svg_ta_swyxusers where swyxuserid not in (select swyxuserid from svg_ta_queuenames where swyxuserid is not null) order by swyxusername");
                foreach (object[] queue in queues)
                {
                    int id = Convert.ToInt32(queue[0]);
                    // Members of all queues are read once and split per queue here.
                    List<object[]> inqueue = members.Where(m => Convert.ToInt32(m[0]) == id).ToList();
                    Panel box = new Panel { ID = "queue" + id };
                    // Label renders its Text without encoding, hence HtmlEncode.
                    box.Controls.Add(new Label { Text = HttpUtility.HtmlEncode(Convert.ToString(queue[1])) });
                    box.Controls.Add(new_list("members" + id, 11, inqueue.Select(m => new ListItem(Convert.ToString(m[3]), Convert.ToString(m[1])))));
                    // A user is offered when no member has its swyxuserid; Equals compares the
                    // boxed values, so both swyxuserid columns must come back as the same CLR
                    // type.
                    box.Controls.Add(new_list("users" + id, 12, users.Where(u => !inqueue.Any(m => Equals(m[2], u[0])))
                        .Select(u => new ListItem(Convert.ToString(u[1]), Convert.ToString(u[0])))));
                    panel.Controls.Add(box);
                }
            }
        }
        catch (Exception ex)
        {
            // On a database error the view keeps its title and the New queue button, without
            // queues.
            VGglobal.global_log_to_file("admin", String.Format("Error in create_administrative_tool {0}", ex.Message), 3111);
        }
    }

    private static List<object[]> read_rows(SqlConnection conn, string sql)
    {
        List<object[]> rows = new List<object[]>();
        // All rows are read and the reader closed before returning, as the caller runs its next
        // query on the same connection; NULLs stay as DBNull.
        using (SqlCommand command = new SqlCommand(sql, conn))
        using (SqlDataReader reader = command.ExecuteReader())
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
        return rows;
    }

    private ListBox new_list(string id, int title, IEnumerable<ListItem> items)
    {
        ListBox list = new ListBox { ID = id, ToolTip = get_tekst(title), SelectionMode = ListSelectionMode.Multiple };
        list.Items.AddRange(items.ToArray());
        return list;
    }

    private Button navigation_button(string id, int text, string function)
    {
        // The click first writes the code into the hidden field, found by its ClientID, and the
        // button's own postback then carries it: Next on step 2 sends "2+".
        return new Button
        {
            ID = id,
            Text = get_tekst(text),
            OnClientClick = String.Format("document.getElementById('{0}').value = '{1}';", HiddenFieldfunction.ClientID, function)
        };
    }
}
