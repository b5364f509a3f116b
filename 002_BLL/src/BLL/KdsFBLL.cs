/*
 * Decides which kds rows and which persons can handle an ordered dish by matching its goods id,
 * its goods_cate2 category and its cooking method against include/exclude link lists. KdsMatches
 * and the per-person check in PersonFindByPerson use the same rule: a goods-level link takes
 * precedence over a category-level one, and the method check runs only after that check passes.
 * The three PersonFindByKds variants then choose one step row from the kdsperson rows of a kds.
 * They narrow the person list by that row's login and person id sets, and FilterLogins drops
 * logins that have no row in loginList. All inputs are lists of row dictionaries keyed by column
 * name, and nothing is read from storage here.
 */
using System;
using System.Collections.Generic;
using CyriFen;

namespace BLL
{
    public class KdsFBLL
    {
        /// <summary>
        /// Returns whether a kds row accepts the dish. If kdsgoods2List links this goods id to the
        /// kds, kds_goodstype "1" accepts. Otherwise, if kdsgoods1List links the category,
        /// kds_catetype "1" accepts. With no link at all, kds_catetype "0" accepts. So "1" acts as
        /// an include list and "0" as an exclude list: with kds_catetype "0", a linked category is
        /// rejected and an unlinked one is accepted.
        /// </summary>
        private static bool KdsMatches(Dictionary<string, object> kds, List<Dictionary<string, object>> kdsgoods1List, List<Dictionary<string, object>> kdsgoods2List, List<Dictionary<string, object>> kdsgoods3List, string goods_id, string goods_cate2, string cygoods_method)
        {
            string kdsId = kds["kds_id"].ToString();
            bool match;
            if (kdsgoods2List.FindIndex(a => a["kdsgoods_goods"].ToString() == goods_id && a["kdsgoods_kds"].ToString() == kdsId) > -1)
            {
                match = kds["kds_goodstype"].ToString() == "1";
            }
            else if (kdsgoods1List.FindIndex(a => a["kdsgoods_goods"].ToString() == goods_cate2 && a["kdsgoods_kds"].ToString() == kdsId) > -1)
            {
                match = kds["kds_catetype"].ToString() == "1";
            }
            else
            {
                match = kds["kds_catetype"].ToString() == "0";
            }

            if (match)
            {
                // An empty method is looked up under a fixed placeholder name, so link lists can
                // name the no-method case explicitly; PersonFindByPerson instead skips the method
                // check.
                string method = cygoods_method == "" ? "#无做法#" : cygoods_method;
                // The method check uses the same include/exclude rule with kds_methodtype, and it
                // can only turn an earlier match into a rejection.
                if (kdsgoods3List.FindIndex(a => a["method_name"].ToString() == method && a["kdsgoods_kds"].ToString() == kdsId) > -1)
                {
                    match = kds["kds_methodtype"].ToString() == "1";
                }
                else
                {
                    match = kds["kds_methodtype"].ToString() == "0";
                }
            }
            return match;
        }

        /// <summary>
        /// Keeps the comma-separated logins that have a login_id row in loginList and wraps the
        /// result in commas, so callers can test membership with Contains(",id,"). For example,
        /// "3,,7" where only 7 is present gives ",7,". Empty entries are skipped, and if none
        /// survive the result is empty.
        /// </summary>
        private static string FilterLogins(string logins, List<Dictionary<string, object>> loginList)
        {
            string result = "";
            foreach (string login in logins.Split(','))
            {
                if (login == "")
                {
                    continue;
                }
                if (loginList.FindIndex(a => a["login_id"].ToString() == login) > -1)
                {
                    result = result + login + ",";
                }
            }
            if (result.Length > 0)
            {
                result = "," + result;
            }
            return result;
        }

        /// <summary>
        /// Builds one ReturnModel per kds that passes KdsMatches, with attr set to its kds_id. Code
        /// 0 carries the chosen step row in data and the eligible persons in list. Code 999 means
        /// no step row of that kds accepts this sale type. Kds rows that fail the match add no
        /// entry, so an empty result means no kds took the dish.
        /// </summary>
        public static List<ReturnModel> PersonFindByKds3(List<Dictionary<string, object>> kdsList, List<Dictionary<string, object>> kdsgoods1List, List<Dictionary<string, object>> kdsgoods2List, List<Dictionary<string, object>> kdsgoods3List, string goods_id, string goods_cate2, string cygoods_method, List<Dictionary<string, object>> loginList, List<Dictionary<string, object>> personList, List<Dictionary<string, object>> kdspersonList, int gongxu_id, string cygoods_saletype)
        {
            List<ReturnModel> results = new List<ReturnModel>();
            foreach (Dictionary<string, object> kds in kdsList)
            {
                if (!KdsMatches(kds, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, goods_cate2, cygoods_method))
                {
                    continue;
                }

                ReturnModel model = new ReturnModel();
                List<Dictionary<string, object>> kdsPersons = kdspersonList.FindAll(a => a["kdsperson_kds"].ToString() == kds["kds_id"].ToString());
                int index = 0;
                // Picks the first step row whose kdsperson_saletype is empty (any sale type) or
                // contains the sale type between commas. If none qualifies, index ends at Count
                // and the else branch reports 999.
                for (; index < kdsPersons.Count; index++)
                {
                    string saleType = kdsPersons[index]["kdsperson_saletype"].ToString();
                    if (saleType == "" || saleType.Contains("," + cygoods_saletype + ","))
                    {
                        break;
                    }
                }

                if (index > -1 && kdsPersons.Count > index)
                {
                    // The chosen position is written into the row dictionary itself, so it appears
                    // in data and also stays on that kdspersonList entry.
                    kdsPersons[index]["index"] = index;
                    List<Dictionary<string, object>> persons = new List<Dictionary<string, object>>();
                    string kdsperson_login = kdsPersons[index]["kdsperson_login"].ToString();
                    string kdsperson_person = kdsPersons[index]["kdsperson_person"].ToString();
                    string kdsperson_gongxu = kdsPersons[index]["kdsperson_gongxu"].ToString();
                    // A person qualifies only if their login survived FilterLogins, their
                    // comma-wrapped person_gongxu holds the step's gongxu, and their person_login
                    // is not "0". If no listed login remains in loginList, nobody qualifies.
                    if (kdsperson_login.Length > 0)
                    {
                        kdsperson_login = FilterLogins(kdsperson_login, loginList);
                        if (kdsperson_login.Length > 0)
                        {
                            persons = personList.FindAll(a => a["person_login"].ToString() != "0" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ",") && kdsperson_login.Contains("," + a["person_login"].ToString() + ","));
                        }
                        else
                        {
                            persons = new List<Dictionary<string, object>>();
                        }
                    }
                    // A person id set narrows the login-filtered persons when the row lists
                    // logins, and the full personList otherwise. The test reads the row's original
                    // login field, so a login set that was emptied by FilterLogins stays empty.
                    // With neither set, persons stays an empty list.
                    if (kdsperson_person.Length > 0)
                    {
                        persons = (kdsPersons[index]["kdsperson_login"].ToString().Length > 0 ? persons : personList).FindAll(a => a["person_login"].ToString() != "0" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ",") && kdsperson_person.Contains("," + a["person_id"].ToString() + ","));
                    }
                    model.code = 0;
                    model.list = persons;
                    model.data = kdsPersons[index];
                }
                else
                {
                    model.code = 999;
                }
                model.attr = kds["kds_id"].ToString();
                results.Add(model);
            }
            return results;
        }

        /// <summary>
        /// Uses only the first kds that passes KdsMatches; later rows are not examined. A gongxu_id
        /// of 0 or less takes the first step row. Otherwise it takes the row after the one whose
        /// kdsperson_gongxu equals gongxu_id: rows with gongxu 5, 8, 9 and gongxu_id 8 select the
        /// row with 9. Code 999 is returned when no such row exists, and code 0 with no list when
        /// no kds matches.
        /// </summary>
        public static ReturnModel PersonFindByKds(List<Dictionary<string, object>> kdsList, List<Dictionary<string, object>> kdsgoods1List, List<Dictionary<string, object>> kdsgoods2List, List<Dictionary<string, object>> kdsgoods3List, string goods_id, string goods_cate2, string cygoods_method, List<Dictionary<string, object>> personList, List<Dictionary<string, object>> kdspersonList, int gongxu_id)
        {
            ReturnModel result = new ReturnModel();
            foreach (Dictionary<string, object> kds in kdsList)
            {
                if (!KdsMatches(kds, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, goods_cate2, cygoods_method))
                {
                    continue;
                }

                List<Dictionary<string, object>> kdsPersons = kdspersonList.FindAll(a => a["kdsperson_kds"].ToString() == kds["kds_id"].ToString());
                int index = 0;
                if (gongxu_id > 0)
                {
                    index = kdsPersons.FindIndex(a => Convert.ToInt32(a["kdsperson_gongxu"]) == gongxu_id);
                    if (index > -1)
                    {
                        index++;
                    }
                }

                if (index > -1 && kdsPersons.Count > index)
                {
                    string kdsperson_login = kdsPersons[index]["kdsperson_login"].ToString();
                    string kdsperson_person = kdsPersons[index]["kdsperson_person"].ToString();
                    string kdsperson_gongxu = kdsPersons[index]["kdsperson_gongxu"].ToString();
                    if (kdsperson_login.Length > 0)
                    {
                        // Here the login and person filters chain on personList without
                        // FilterLogins. When neither set is given, the whole personList is
                        // returned unfiltered.
                        personList = personList.FindAll(a => a["person_login"].ToString() != "0" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ",") && kdsperson_login.Contains("," + a["person_login"].ToString() + ","));
                    }
                    if (kdsperson_person.Length > 0)
                    {
                        personList = personList.FindAll(a => a["person_login"].ToString() != "0" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ",") && kdsperson_person.Contains("," + a["person_id"].ToString() + ","));
                    }
                    result.list = personList;
                    result.data = kdsPersons[index];
                }
                else
                {
                    result.code = 999;
                    return result;
                }
                result.attr = kds["kds_id"].ToString();
                break;
            }
            result.code = 0;
            return result;
        }

        /// <summary>
        /// Works on a single known kds_id and starts the sale-type scan at cygongxu_step, so the
        /// search resumes from that step position. The chosen position is stored in data["index"].
        /// Filtering follows PersonFindByKds3, except that with neither logins nor person ids the
        /// whole personList is returned. A cygongxu_step at or past the row count yields 999.
        /// </summary>
        public static ReturnModel PersonFindByKds2(string kds_id, List<Dictionary<string, object>> loginList, List<Dictionary<string, object>> personList, List<Dictionary<string, object>> kdspersonList, int gongxu_id, int cygongxu_step, string cygoods_saletype)
        {
            ReturnModel result = new ReturnModel();
            List<Dictionary<string, object>> kdsPersons = kdspersonList.FindAll(a => a["kdsperson_kds"].ToString() == kds_id);
            int index = cygongxu_step;
            for (; index < kdsPersons.Count; index++)
            {
                string saleType = kdsPersons[index]["kdsperson_saletype"].ToString();
                if (saleType == "" || saleType.Contains("," + cygoods_saletype + ","))
                {
                    break;
                }
            }

            if (index > -1 && kdsPersons.Count > index)
            {
                kdsPersons[index]["index"] = index;
                string kdsperson_login = kdsPersons[index]["kdsperson_login"].ToString();
                string kdsperson_person = kdsPersons[index]["kdsperson_person"].ToString();
                string kdsperson_gongxu = kdsPersons[index]["kdsperson_gongxu"].ToString();
                if (kdsperson_login.Length > 0)
                {
                    kdsperson_login = FilterLogins(kdsperson_login, loginList);
                    if (kdsperson_login.Length > 0)
                    {
                        personList = personList.FindAll(a => a["person_login"].ToString() != "0" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ",") && kdsperson_login.Contains("," + a["person_login"].ToString() + ","));
                    }
                    else
                    {
                        personList = new List<Dictionary<string, object>>();
                    }
                }
                if (kdsperson_person.Length > 0)
                {
                    personList = personList.FindAll(a => a["person_login"].ToString() != "0" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ",") && kdsperson_person.Contains("," + a["person_id"].ToString() + ","));
                }
                result.list = personList;
                result.data = kdsPersons[index];
            }
            else
            {
                result.code = 999;
                return result;
            }
            result.code = 0;
            return result;
        }

        /// <summary>
        /// Filters persons with the same goods, category and method rule as KdsMatches, using the
        /// person_* type fields and the persongoods lists. An empty method skips the method check,
        /// so it never rejects anyone. Returns the matching person dictionaries themselves, in
        /// input order.
        /// </summary>
        public static List<Dictionary<string, object>> PersonFindByPerson(List<Dictionary<string, object>> personList, List<Dictionary<string, object>> persongoods1List, List<Dictionary<string, object>> persongoods2List, List<Dictionary<string, object>> persongoods3List, string goods_id, string goods_cate2, string cygoods_method)
        {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> person in personList)
            {
                string personId = person["person_id"].ToString();
                bool match;
                if (persongoods2List.FindIndex(a => a["persongoods_goods"].ToString() == goods_id && a["persongoods_person"].ToString() == personId) > -1)
                {
                    match = person["person_goodstype"].ToString() == "1";
                }
                else if (persongoods1List.FindIndex(a => a["persongoods_goods"].ToString() == goods_cate2 && a["persongoods_person"].ToString() == personId) > -1)
                {
                    match = person["person_catetype"].ToString() == "1";
                }
                else
                {
                    match = person["person_catetype"].ToString() == "0";
                }

                if (match && cygoods_method != "")
                {
                    if (persongoods3List.FindIndex(a => a["method_name"].ToString() == cygoods_method && a["persongoods_person"].ToString() == personId) > -1)
                    {
                        match = person["person_methodtype"].ToString() == "1";
                    }
                    else
                    {
                        match = person["person_methodtype"].ToString() == "0";
                    }
                }

                if (match)
                {
                    results.Add(person);
                }
            }
            return results;
        }
    }
}
