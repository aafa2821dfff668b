/*
 * Declares two plain value structs nested in the page class, with no methods: one holds a
 * campaign's display settings, the other the fields of one queued call.
 */
using System;
using System.Data.SqlClient;
using SWConfigDataClientLib;

public partial class uservg : System.Web.UI.Page
{
  public struct SCREENQUEUE
  {
    public int campaignid; public string campaignname; public bool visible; public int rgbcolor; public bool allowuserstochangepreferences;
  }

  public struct VISQUEUE
  {
    public int queueid; public int callid; public int result; public string phone; public DateTime starttime; public int queuenameid; public string queuename; public string calling; public string callingname; public int campaignid;
  }
}
