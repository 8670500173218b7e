/*
 * Builds the SQL text for the review server's tables and runs it through the database engine. Each
 * builder is an extension method on the message or worker type that uses it, so builders that
 * share a name, such as UpdateUser for LINK, LOGF, LOGN, LOGR and USER, are told apart only by
 * that receiver. Some builders return a plain string with the values written into the text. Others
 * return a QueryStruct that pairs the text with SqlParameters, and the Execute, GetValue and
 * GetData helpers at the end hand that pair to the engine. The only shared state read here is
 * Engine.Instance.SystemType; when it equals 1, several builders pick a different column set or
 * statement. A tb_cur_product row is copied into tb_hist_product by an insert that selects from
 * tb_cur_product, so that insert must run before the matching delete or it copies nothing.
 */
using PELRIMEX.Logic.Processor;
using PELRIMEX.Logic.Processor.Message;
using PELRIMEX.Logic.Processor.Message.NFF;
using PELRIMEX.Logic.Processor.Message.SPC;
using System;
using System.Data;
using System.Linq;

namespace PELRIMEX.Logic
{
	/// <summary>
	/// Apart from the three database helpers at the end, no builder reads its receiver. The
	/// receiver only chooses the overload, so a call such as msg.UpdateUser(id) resolves by the
	/// static type of msg.
	/// </summary>
	internal static class Queries
	{
		/// <summary>
		/// isnull turns missing numbers into 0 and missing text into '', so each row read from
		/// tb_enviroment gives both a value_i and a value_s.
		/// </summary>
		private const string READ_BASIS_INFO = "select code1, code2, isnull(value_i, 0) value_i, isnull(value_s, '') value_s from tb_enviroment";
		/// <summary>
		/// Picks current products whose request is more than 120 seconds old, together with the
		/// location of their equipment and the id of their review PC. The inner joins drop any
		/// product whose eqp_id has no tb_eqp_list row or whose review_pc_ip has no tb_review_pc
		/// row.
		/// </summary>
		private const string SELECT_OLD_PRODUCT = "select b.loc_id, \r\n" + "       c.id, \r\n" + "       a.eqp_id, \r\n" + "       a.lot_id, \r\n" + "       a.tray_id, \r\n" + "       a.product_id, \r\n" + "       a.review_pc_ip \r\n" + "  from tb_cur_product a, tb_eqp_list b, tb_review_pc c \r\n" + " where a.req_time < dateadd(second, -120, SYSDATETIME()) \r\n" + "   and a.eqp_id = b.eqp_id \r\n" + "   and a.review_pc_ip = c.review_pc_ip \r\n";
		/// <summary>
		/// Lists only equipment with a usable FTP path: rows with a null path or an empty-string
		/// path are left out.
		/// </summary>
		private const string SELECT_FTP_LIST = "select eqp_id, ftp_path from tb_eqp_list where ftp_path is not null and ftp_path != '' ";

		/// <summary>
		/// All four keys must match. A row with the same lot, tray and product under another eqp_id
		/// is kept.
		/// </summary>
		internal static Queries.QueryStruct DeleteCurProduct(this Engine engine, string lot_id, string tray_id, string product_id, string eqp_id)
		{
			return new Queries.QueryStruct($"delete from tb_cur_product where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id and eqp_id = @eqp_id \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct DeleteProduct(this Engine engine, string lot_id, string tray_id, string product_id, string eqp_id)
		{
			return new Queries.QueryStruct($"delete from tb_cur_product where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id and eqp_id = @eqp_id \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@eqp_id", eqp_id));
		}

		/// <summary>
		/// Copies the current product row into history and records the user who is logged in on its
		/// review PC (tb_user.state = 'Y'). If no user on that PC has state 'Y', the join yields no
		/// row and nothing is inserted. If several do, one history row is written for each. endCode
		/// is written into the text as an integer literal, and judge is stored as ''. This insert
		/// reads tb_cur_product, so it must run before the row is deleted.
		/// </summary>
		internal static Queries.QueryStruct InsertHistProduct(this Engine engine, int endCode, string lot_id, string tray_id, string product_id, string eqp_id)
		{
			return new Queries.QueryStruct(" insert into tb_hist_product(req_time, eqp_id, comp_time, model, lot_id, tray_id, product_id, review_pc_ip, judge, end_code, user_id, message) \r\n" + $"         select a.req_time, a.eqp_id, SYSDATETIME(), a.model, a.lot_id, a.tray_id, a.product_id, a.review_pc_ip, '', {endCode}, b.user_id, message \r\n" + "           from tb_cur_product a, tb_user b \r\n" + $"         where a.lot_id = @lot_id \r\n" + $"           and a.tray_id = @tray_id \r\n" + $"            and a.product_id = @product_id \r\n" + "           and a.review_pc_ip = b.review_pc_ip \r\n" + "            and b.state = 'Y' \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		/// <summary>
		/// Unlike InsertHistProduct, this builder needs no user join. The judgement is written into
		/// the text between quotes, user_id is stored as '', and insp_time is copied from the
		/// current row.
		/// </summary>
		internal static Queries.QueryStruct InsertProductHist(this Engine engine, string lot_id, string tray_id, string product_id, string product_judge, int end_code)
		{
			return new Queries.QueryStruct("insert into tb_hist_product(req_time, eqp_id, insp_time, comp_time, model, lot_id, tray_id, product_id, review_pc_ip, judge, end_code, user_id, message) \r\n" + $"select req_time, eqp_id, insp_time, SYSDATETIME(), model, lot_id, tray_id, product_id, review_pc_ip, '{product_judge}', {end_code}, '', message \r\n" + $"  from tb_cur_product \r\n" + $"where lot_id = @lot_id \r\n" + $"  and tray_id = @tray_id \r\n" + $"  and product_id = @product_id \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		/// <summary>
		/// Changes the stored ALLOWABLE/QUANTITY setting. If that setting row does not exist yet,
		/// the update affects no row, and Inseret_AllowableQuantity is the statement that creates
		/// it.
		/// </summary>
		internal static string Update_AllowableQuantity(this Engine engine, string pValue)
		{
			return $"update tb_enviroment set value_s = '{pValue}' where code1 = 'ALLOWABLE' and code2 = 'QUANTITY' ";
		}

		/// <summary>
		/// Adds the ALLOWABLE/QUANTITY setting row with an empty comment. Running it when the row
		/// already exists adds a second row with the same code pair.
		/// </summary>
		internal static string Inseret_AllowableQuantity(this Engine engine, string pValue)
		{
			return $"insert into tb_enviroment(code1, code2, value_s, comment) values('ALLOWABLE', 'QUANTITY', '{pValue}', '') ";
		}

		internal static string ReadBasisInfo(this Engine engine)
		{
			return READ_BASIS_INFO;
		}

		internal static string SelectOldProduct(this Engine engine)
		{
			return SELECT_OLD_PRODUCT;
		}

		/// <summary>
		/// Returns every FTP setting row: code2 names the setting, and value_s and value_i carry
		/// its text and numeric parts.
		/// </summary>
		internal static string SelectFTPInfo(this Engine engine)
		{
			return "select code2, value_s, value_i from tb_enviroment where code1 = 'FTP'";
		}

		internal static string SelectFTPList(this FTPChecker engine)
		{
			return SELECT_FTP_LIST;
		}

		/// <summary>
		/// Stores the last IP and PC name seen for a registered hardware key. If the key is not
		/// registered, no row changes.
		/// </summary>
		internal static string UpdateAuthority(this LINK msg, string hwid, string ip, string pc_name)
		{
			return $"update tb_authority_key set ip = '{ip}', pc_name='{pc_name}' where unique_key = '{hwid}' ";
		}

		/// <summary>
		/// The keep-alive update is left entirely to the stored procedure dbo.updatelive, which
		/// receives only the user id.
		/// </summary>
		internal static Queries.QueryStruct UpdateUser(this LINK msg, string user_id)
		{
			return new Queries.QueryStruct($"exec dbo.updatelive @user_id", ("@user_id", user_id));
		}

		/// <summary>
		/// Marks the review PC as active ('Y') and stamps update_time. An IP with no tb_review_pc
		/// row changes nothing.
		/// </summary>
		internal static string UpdateReviewPC(this LINK msg, string review_pc_ip)
		{
			return " update tb_review_pc \r\n" + "             set state = 'Y', \r\n" + "                 update_time = SYSDATETIME() \r\n" + $"          where review_pc_ip = '{review_pc_ip}' \r\n";
		}

		/// <summary>
		/// For one review PC IP, takes each user's latest 'Y' history entry that is not in the
		/// future. It keeps users whose tb_user.[group] is above 0 and returns at most 12 of them,
		/// newest first.
		/// </summary>
		internal static string SelectUserList(this LINK msg, string ip)
		{
			return " select top 12 a.user_id \r\n" + "     from tb_user a, \r\n" + "          ( select user_id, max(txn_time) txn_time \r\n" + "              from tb_user_hist \r\n" + "             where txn_time <= SYSDATETIME() \r\n" + $"               and ip = '{ip}' \r\n" + "               and state = 'Y' \r\n" + "             group by user_id ) b \r\n" + "     where a.user_id = b.user_id \r\n" + "       and a.[group] > 0 \r\n" + "    order by b.txn_time desc \r\n";
		}

		/// <summary>
		/// Lists the equipment dispatched to one review PC together with its FTP path and state.
		/// Dispatch rows with an empty eqp_id are skipped.
		/// </summary>
		internal static string SelectEqpStatsNFtpAddr(this LINK msg, string user_ip)
		{
			return "  select b.eqp_id, b.ftp_path, b.state  \r\n" + "            from tb_dispatch_eqp a, \r\n" + "                 tb_eqp_list b \r\n" + "          where a.eqp_id != '' \r\n" + $"            and a.review_pc_ip = '{user_ip}' \r\n" + "            and a.eqp_id = b.eqp_id \r\n";
		}

		/// <summary>
		/// Lists, once each, the equipment whose current products for this j_file_name have a
		/// cell_id and an img_create_time within the last hour. group by eqp_id removes the
		/// duplicates.
		/// </summary>
		internal static string SelectEqpList(this DavinciManagement msg, string j_file_name)
		{
			return " select eqp_id \r\n  from tb_cur_product \r\n" + $"where j_file_name = '{j_file_name}' \r\n" + "  and img_create_time between dateadd(HOUR, -1, SYSDATETIME()) and SYSDATETIME() \r\n" + "  and cell_id is not null \r\n group by eqp_id ";
		}

		/// <summary>
		/// Registers each inspection equipment id found in the current products of this file that
		/// is not yet in tb_insp_eqp_list. Only rows with no insp_state and a non-null flag are
		/// read. distinct keeps a new id from being inserted once per matching row, and the not in
		/// subquery keeps ids that are already registered out.
		/// </summary>
		internal static string InsertInspEqpList(this DavinciManagement msg, string j_file_name, string insp_eqp_nm)
		{
			return "  insert into tb_insp_eqp_list(insp_eqp_id, vision_type, insp_eqp_nm, create_time, comment) \r\n" + $" select distinct insp_eqp_id, vision_type, '{insp_eqp_nm}', SYSDATETIME(), 'System Insert' \r\n" + $"    from tb_cur_product with(nolock) \r\n" + $"  where j_file_name = '{j_file_name}' \r\n" + $"     and insp_eqp_id not in (select insp_eqp_id from tb_insp_eqp_list) \r\n" + $"     and insp_state is null and flag is not null ";
		}

		/// <summary>
		/// Renames inspection equipment. The vision_type condition limits the change to rows that
		/// carry a vision type, so a row with a null vision_type keeps its old name.
		/// </summary>
		internal static string UpdateInspEqpList(this DavinciManagement msg, string eqp_id, string insp_eqp_nm)
		{
			return $"  update tb_insp_eqp_list \r\n" + $"    set insp_eqp_nm = '{insp_eqp_nm}' \r\n" + $"  where insp_eqp_id = '{eqp_id}' \r\n" + $"     and vision_type is not null \r\n";
		}

		internal static Queries.QueryStruct InsertDavinciHist(this DavinciManagement msg, string recv_time, string j_file_name, int rcv_img_cnt, int img_cnt, string result, string pException = null)
		{
			// A null exception chooses the statement without the exception column, so that column
			// keeps its default.
			if (pException == null)
			{
				// recv_time arrives as text, and SQL Server's convert(datetime, ...) parses it. A
				// string it cannot parse makes the insert fail.
				return new Queries.QueryStruct(" insert into tb_davinci_hist(recv_time, comp_time, j_file_name, rcv_img_cnt, img_cnt, result) \r\n" + $"values(convert(datetime, @recv_time), SYSDATETIME(), @j_file_name, @rcv_img_cnt, @img_cnt, @result) ", ("@recv_time", recv_time), ("@j_file_name", j_file_name), ("@rcv_img_cnt", rcv_img_cnt), ("@img_cnt", img_cnt), ("@result", result));
			}

			return new Queries.QueryStruct((" insert into tb_davinci_hist(recv_time, comp_time, j_file_name, rcv_img_cnt, img_cnt, result, exception) \r\n" + $"values(convert(datetime, @recv_time), SYSDATETIME(), @j_file_name, @rcv_img_cnt, @img_cnt, @result, @exception) "), ("@recv_time", recv_time), ("@j_file_name", j_file_name), ("@rcv_img_cnt", rcv_img_cnt), ("@img_cnt", img_cnt), ("@result", result), ("@exception", pException.Length > 1000 ? pException.Substring(0, 999) : pException));
		}

		/// <summary>
		/// err_msg must not be null, because its Length is read while the parameters are built.
		/// </summary>
		internal static Queries.QueryStruct InsertSPCHist(this SPCManagement msg, string type, string insp_eqp_id, int img_cnt, string file_name, string rtn_cd, string err_msg)
		{
			return new Queries.QueryStruct(" insert into tb_spc_hist(txn_time, type, insp_eqp_id, img_cnt, file_name, rtn_cd, err_msg) \r\n" + $"values(SYSDATETIME(), @type, @insp_eqp_id, @img_cnt, @file_name, @rtn_cd, @err_msg) ", ("@type", type), ("@insp_eqp_id", insp_eqp_id), ("@img_cnt", img_cnt), ("@file_name", file_name), ("@rtn_cd", rtn_cd), ("@err_msg", err_msg.Length > 1000 ? err_msg.Substring(0, 999) : err_msg));
		}

		/// <summary>
		/// Finds the (j_file_name, insp_eqp_id, flag) groups that are ready for SPC reporting. A
		/// group qualifies when every row is in state 'E' or 'K', or when it has a skip record not
		/// yet reported (is_rpt_spc = 'N'). A null insp_state falls into the else branch and counts
		/// 1, so one unassigned row blocks a group. Example: states E, K and null sum to 1, and the
		/// group stays out unless it has a skip record. Groups already in
		/// tb_del_reserve_cur_product are excluded, so each group is picked only once.
		/// </summary>
		internal static string SelectCompleteGroup(this SPCManagement msg)
		{
			return " select c.j_file_name, c.insp_eqp_id, c.flag, count(*) cnt \r\n" + "   from tb_cur_product c \r\n" + "  where c.j_file_name is not null and c.insp_eqp_id is not null and c.flag is not null \r\n" + "    and not exists ( select 1 from tb_del_reserve_cur_product d \r\n" + "                      where d.j_file_name = c.j_file_name and d.insp_eqp_id = c.insp_eqp_id and d.flag = c.flag ) \r\n" + "  group by c.j_file_name, c.insp_eqp_id, c.flag \r\n" + " having sum(case when c.insp_state in ('E', 'K') then 0 else 1 end) = 0 \r\n" + "     or exists ( select 1 from tb_skip_data s \r\n" + "                  where s.j_file_name = c.j_file_name and s.insp_eqp_id = c.insp_eqp_id and s.flag = c.flag and s.is_rpt_spc = 'N' ) ";
		}

		internal static string SelectGroupCells(this SPCManagement msg)
		{
			return "select * from tb_cur_product where j_file_name = @j_file_name and insp_eqp_id = @insp_eqp_id and flag = @flag order by img_create_time";
		}

		/// <summary>
		/// Reserves a finished group for deletion. Once a group is reserved, SelectCompleteGroup no
		/// longer returns it and SelectCompleteWork reports it as 'Y'.
		/// </summary>
		internal static string InsertDelReserve(this SPCManagement msg)
		{
			return "insert into tb_del_reserve_cur_product(j_file_name, insp_eqp_id, flag, cr_time) values(@j_file_name, @insp_eqp_id, @flag, SYSDATETIME())";
		}

		/// <summary>
		/// Marks a group's skip record as reported. This ends the skip branch of
		/// SelectCompleteGroup, and later completion checks see 'Y'.
		/// </summary>
		internal static string UpdateSkipReported(this SPCManagement msg)
		{
			return "update tb_skip_data set is_rpt_spc = 'Y' where j_file_name = @j_file_name and insp_eqp_id = @insp_eqp_id and flag = @flag";
		}

		internal static string DeleteReservedCurProduct(this SPCManagement msg)
		{
			return " delete from tb_cur_product \r\n" + "  where exists ( select 1 from tb_del_reserve_cur_product d \r\n" + "                  where d.j_file_name = tb_cur_product.j_file_name and d.insp_eqp_id = tb_cur_product.insp_eqp_id \r\n" + "                    and d.flag = tb_cur_product.flag and d.cr_time <= dateadd(minute, @minutes, SYSDATETIME()) ) ";
		}

		/// <summary>
		/// Logout: sets the user's state to 'N' and stamps logout_time. Unlike the LOGN login
		/// overloads, it leaves review_pc_ip as it is.
		/// </summary>
		internal static Queries.QueryStruct UpdateUser(this LOGF msg, string user_id)
		{
			return new Queries.QueryStruct(" update tb_user \r\n" + "             set state = 'N', \r\n" + "             logout_time = SYSDATETIME() \r\n" + $"      where user_id = @user_id \r\n", ("@user_id", user_id));
		}

		internal static Queries.QueryStruct InsertUserHist(this LOGF msg, string user_ip, string user_id)
		{
			// When SystemType is 1, the history row also records how many current products are
			// still assigned to the user's review PC, counted at the moment of the insert.
			if (Engine.Instance.SystemType == 1)
			{
				return new Queries.QueryStruct(" insert into tb_user_hist(txn_time, user_id, state, remain_job_cnt, ip) \r\n" + $" values(SYSDATETIME(), @user_id, 'N', (select count(*) from tb_cur_product where review_pc_ip = @user_ip), @user_ip )", ("@user_id", user_id), ("@user_ip", user_ip));
			}

			return new Queries.QueryStruct(" insert into tb_user_hist(txn_time, user_id, state, ip) \r\n" + $" values(SYSDATETIME(), @user_id, 'N', @user_ip )", ("@user_id", user_id), ("@user_ip", user_ip));
		}

		/// <summary>
		/// Registers a hardware key with the IP and PC name that sent it.
		/// </summary>
		internal static string InsertHWID(this RGST msg, string hwid, string ip, string pc_name)
		{
			return $"insert into tb_authority_key(unique_key, ip, pc_name, cr_time) values('{hwid}', '{ip}', '{pc_name}', SYSDATETIME())";
		}

		internal static string RemoveHWID(this RGST msg, string hwid)
		{
			return $"delete from tb_authority_key where unique_key = '{hwid}'";
		}

		/// <summary>
		/// Counts all registered hardware keys, whatever their IP.
		/// </summary>
		internal static string AddedCount(this RGST msg)
		{
			return "select count(*) from tb_authority_key ";
		}

		/// <summary>
		/// Returns the review PC stored for the user, whether or not the user is logged in.
		/// </summary>
		internal static Queries.QueryStruct SelectReviewIP(this LOGN msg, string user_id)
		{
			return new Queries.QueryStruct($"select review_pc_ip from tb_user where user_id = @user_id ", ("@user_id", user_id));
		}

		internal static Queries.QueryStruct ExistID(this LOGN msg, string user_id)
		{
			return new Queries.QueryStruct($"select 1 from tb_user where user_id = @user_id ", ("@user_id", user_id));
		}

		internal static Queries.QueryStruct UpdateAuthority(this LOGN msg, string hwid, string ip, string pc_name)
		{
			return new Queries.QueryStruct($"update tb_authority_key set ip = @ip, pc_name=@pc_name where unique_key = @unique_key ", ("@ip", ip), ("@pc_name", pc_name), ("@unique_key", hwid));
		}

		/// <summary>
		/// Returns the user's review PC only while the session looks live: the state is not 'N' and
		/// live_time was refreshed within the last 50 seconds. Example: a live_time 60 seconds old
		/// returns no row.
		/// </summary>
		internal static Queries.QueryStruct SelectLoginIP(this LOGN msg, string user_id)
		{
			return new Queries.QueryStruct("select review_pc_ip \r\n" + "     from tb_user \r\n" + $"    where user_id = @user_id \r\n" + "       and state != 'N' \r\n" + "       and live_time > dateadd(second, -50, SYSDATETIME()) ", ("@user_id", user_id));
		}

		/// <summary>
		/// Logs out every active session recorded on this review PC, so that only one user stays
		/// active per PC before a new login is written.
		/// </summary>
		internal static string UpdateUserN(this LOGN msg, string user_ip)
		{
			return " update tb_user \r\n" + "             set state = 'N', \r\n" + "             logout_time = SYSDATETIME() \r\n" + $"      where review_pc_ip = '{user_ip}' \r\n" + "         and state != 'N' \r\n";
		}

		/// <summary>
		/// Login: sets state 'Y', binds the user to the review PC, and stamps both login_time and
		/// live_time, which starts the 50-second window that SelectLoginIP checks.
		/// </summary>
		internal static Queries.QueryStruct UpdateUser(this LOGN msg, string user_id, string user_ip)
		{
			return new Queries.QueryStruct(" update tb_user \r\n" + "             set state = 'Y', \r\n" + "                login_time = SYSDATETIME(), \r\n" + $"                review_pc_ip = @user_ip, \r\n" + "                 live_time = SYSDATETIME() \r\n" + $"      where user_id = @user_id \r\n", ("@user_ip", user_ip), ("@user_id", user_id));
		}

		/// <summary>
		/// The same login as the overload above, but it also stores the equipment and step the user
		/// chose.
		/// </summary>
		internal static Queries.QueryStruct UpdateUser(this LOGN msg, string user_id, string user_ip, string eqp_id, string step)
		{
			return new Queries.QueryStruct(" update tb_user \r\n" + "             set state = 'Y', \r\n" + $"                eqp_id = @eqp_id, \r\n" + $"                step = @step, \r\n" + "                login_time = SYSDATETIME(), \r\n" + $"                review_pc_ip = @user_ip, \r\n" + "                 live_time = SYSDATETIME() \r\n" + $"      where user_id = @user_id \r\n", ("@eqp_id", eqp_id), ("@step", step), ("@user_ip", user_ip), ("@user_id", user_id));
		}

		/// <summary>
		/// Clears the user's dispatch rules. InsertUserDispatchRule writes a full new list, so it
		/// is meant to follow this delete.
		/// </summary>
		internal static Queries.QueryStruct DeleteUserDispatchRule(this LOGN msg, string user_id)
		{
			return new Queries.QueryStruct(" delete tb_dispatch_rule \r\n" + $"      where user_id = @user_id \r\n", ("@user_id", user_id));
		}

		/// <summary>
		/// eqp_list holds comma-separated entries, and each entry is
		/// "j_file_name:insp_eqp_id:flag". Each entry becomes one row, and its position becomes
		/// sort_idx. Example: "A:E1:1,B:E2:0" yields (A, E1, 1) at sort_idx 0 and (B, E2, 0) at
		/// sort_idx 1.
		/// </summary>
		internal static Queries.QueryStruct InsertUserDispatchRule(this LOGN msg, string user_id, string eqp_list)
		{
			string query = " insert into tb_dispatch_rule(user_id, sort_idx, j_file_name, insp_eqp_id, flag) values\r\n";
			string[] entries = eqp_list.Split(',');
			var parameters = new List<(string, object)> { ("@user_id", user_id) };

			int i = 0;
			while (i < entries.Length)
			{
				// An entry with fewer than two ':' separators makes parts[1] or parts[2] throw
				// IndexOutOfRangeException. An empty eqp_list gives one empty entry and throws the
				// same way. Parts beyond the third are ignored.
				string[] parts = entries[i].Split(':');
				// Parameter names carry the entry index, such as @flag0 and @flag1, so several
				// entries can share one statement. sort_idx is written as a literal.
				query += $"{((i > 0) ? "," : "")}(@user_id, {i}, @j_file_name{i}, @insp_eqp_id{i}, @flag{i}) ";
				parameters.AddRange(new (string, object)[] { ($"@j_file_name{i}", parts[0]), ($"@insp_eqp_id{i}", parts[1]), ($"@flag{i}", parts[2]) });
				i++;
			}
			return new Queries.QueryStruct(query, parameters.ToArray());
		}

		internal static Queries.QueryStruct SelectUserDispatchRule(this LOGN msg, string user_id)
		{
			// Returns the rules in the order they were given at login, because sort_idx is the
			// entry's position in eqp_list.
			return new Queries.QueryStruct(" select j_file_name, insp_eqp_id, flag \r\n" + $"   from tb_dispatch_rule \r\n" + $" where user_id = @user_id \r\n" + "  order by sort_idx", ("@user_id", user_id));
		}

		internal static Queries.QueryStruct InsertUserHist(this LOGN msg, string user_ip, string user_id)
		{
			// Same as the LOGF version except that the recorded state is 'Y'. The remaining-job
			// count is taken only when SystemType is 1.
			if (Engine.Instance.SystemType == 1)
			{
				return new Queries.QueryStruct(" insert into tb_user_hist(txn_time, user_id, state, remain_job_cnt, ip) \r\n" + $" values(SYSDATETIME(), @user_id, 'Y', (select count(*) from tb_cur_product where review_pc_ip = @user_ip), @user_ip )", ("@user_id", user_id), ("@user_ip", user_ip));
			}

			return new Queries.QueryStruct(" insert into tb_user_hist(txn_time, user_id, state, ip) \r\n" + $" values(SYSDATETIME(), @user_id, 'Y', @user_ip )", ("@user_id", user_id), ("@user_ip", user_ip));
		}

		internal static string SelectEqpStatsNFtpAddr(this LOGN msg, string user_ip)
		{
			return "  select b.eqp_id, b.ftp_path, b.state  \r\n" + "            from tb_dispatch_eqp a, \r\n" + "                 tb_eqp_list b \r\n" + "          where a.eqp_id != '' \r\n" + $"            and a.review_pc_ip = '{user_ip}' \r\n" + "            and a.eqp_id = b.eqp_id \r\n";
		}

		internal static string SelectEqp_Step_byUser(this LOGN msg, string user_id)
		{
			// isnull gives '' for an equipment or step that was never set, so the reader gets two
			// non-null columns. An unknown user gives no row.
			return "  select isnull(eqp_id, '') eqp_id, isnull(step, '') step \r\n" + "            from tb_user \r\n" + $"          where user_id = '{user_id}' \r\n";
		}

		internal static Queries.QueryStruct UpdateUser(this LOGR msg, string user_id)
		{
			// Sets the user's state to 'R' and leaves the login and live times as they are.
			return new Queries.QueryStruct(" update tb_user \r\n" + "             set state = 'R' \r\n" + $"      where user_id = @user_id \r\n", ("@user_id", user_id));
		}

		internal static Queries.QueryStruct InsertUserHist(this LOGR msg, string user_ip, string user_id)
		{
			// Same as the LOGN version except that the recorded state is 'R'.
			if (Engine.Instance.SystemType == 1)
			{
				return new Queries.QueryStruct(" insert into tb_user_hist(txn_time, user_id, state, remain_job_cnt, ip) \r\n" + $" values(SYSDATETIME(), @user_id, 'R', (select count(*) from tb_cur_product where review_pc_ip = @user_ip), @user_ip )", ("@user_id", user_id), ("@user_ip", user_ip));
			}

			return new Queries.QueryStruct(" insert into tb_user_hist(txn_time, user_id, state,  ip) \r\n" + $" values(SYSDATETIME(), @user_id, 'R', @user_ip )", ("@user_id", user_id), ("@user_ip", user_ip));
		}

		internal static Queries.QueryStruct ExistProduct(this RBGN msg, string lot_id, string tray_id, string product_id)
		{
			// Yields a row of 1 when the product is still current, and no row otherwise.
			return new Queries.QueryStruct($"select 1 from tb_cur_product where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id ", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		internal static Queries.QueryStruct UpdateProduct(this RBGN msg, string lot_id, string tray_id, string product_id)
		{
			// Marks the product as started ('S') and stamps insp_time. InsertProductHist later
			// copies that time into history.
			return new Queries.QueryStruct(" update tb_cur_product \r\n" + "             set state = 'S', \r\n" + "                 insp_time = SYSDATETIME() \r\n" + $"          where lot_id = @lot_id \r\n" + $"            and tray_id = @tray_id \r\n" + $"            and product_id = @product_id \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		internal static string UpdateReviewLastInspTime(this RBGN msg, string review_pc_ip)
		{
			// Stamps the review PC's last_insp_time. The S6F21 and Dispatcher dispatching queries
			// read it as a secondary sort key.
			return " update tb_review_pc \r\n" + "             set last_insp_time = SYSDATETIME() \r\n" + $"          where review_pc_ip = '{review_pc_ip}' \r\n";
		}

		internal static Queries.QueryStruct ExistID(this SKIP msg, string user_id)
		{
			return new Queries.QueryStruct($"select 1 from tb_user where user_id = @user_id ", ("@user_id", user_id));
		}

		/// <summary>
		/// Returns one text value for a group: 'Y' when the group is reserved for deletion,
		/// otherwise the skip record's is_rpt_spc value, otherwise the number of rows as text. The
		/// count is non-zero only when every row of the group is in state 'E' or 'K'. max compares
		/// text, and under common collations digits sort before letters, so 'Y' outranks 'N', which
		/// outranks any count. The count branch always yields a row, so the result is at least '0',
		/// which means not complete or no rows. trim removes the padding that convert(char, ...)
		/// adds.
		/// </summary>
		internal static Queries.QueryStruct SelectCompleteWork(this SKIP msg, string j_file_name, string flag, string insp_eqp_id)
		{
			return new Queries.QueryStruct(" select trim(max(reason)) \r\n" + "   from ( select 'Y' reason \r\n" + "            from tb_del_reserve_cur_product dc with (nolock)  \r\n" + "          where dc.j_file_name = @j_file_name \r\n" + "            and dc.insp_eqp_id = @insp_eqp_id \r\n" + "            and dc.flag = @flag \r\n" + "           union all \r\n" + "          select is_rpt_spc \r\n" + "            from tb_skip_data sk with(nolock) \r\n" + "          where sk.j_file_name = @j_file_name \r\n" + "            and sk.insp_eqp_id = @insp_eqp_id \r\n" + "            and sk.flag = @flag \r\n" + "           union all \r\n" + "          select convert(char, count(*)) \r\n" + "            from tb_cur_product cur with(nolock) \r\n" + "          where cur.j_file_name = @j_file_name \r\n" + "            and cur.insp_eqp_id = @insp_eqp_id \r\n" + "            and cur.insp_state is not null  \r\n" + "             and cur.insp_state in ('E', 'K') \r\n" + "            and cur.flag = @flag \r\n" + "             and not exists ( select 1 \r\n" + "                                from tb_cur_product c with(nolock) \r\n" + "                               where c.j_file_name = cur.j_file_name \r\n" + "                                 and c.insp_eqp_id = cur.insp_eqp_id \r\n" + "                                 and (c.insp_state is null or c.insp_state not in ('E', 'K')) \r\n" + "                                 and c.flag = cur.flag ) ) t \r\n", ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag));
		}

		internal static Queries.QueryStruct InsertSkipProductHist(this SKIP msg, string user_id, string j_file_name, string flag, string insp_eqp_id, string insp_judge)
		{
			return new Queries.QueryStruct("insert into tb_hist_product(insp_time, j_file_name, eqp_id, insp_eqp_id, lot_id, cell_id, img_create_time, ftp_path, vision_type, defect_camera_location, defect_camara_number, \r\n" + "defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath, filename, score, rank, col1, col2, flag, bbox, insp_start, insp_user, \r\n" + "insp_judge, insp_end_cd, insp_ng_cd, insp_ng_cause) \r\n" + " select SYSDATETIME(), a.j_file_name, a.eqp_id, a.insp_eqp_id, a.lot_id, a.cell_id, a.img_create_time,         concat(b.value_s, ':', b.value_i), a.vision_type, a.defect_camera_location, a.defect_camara_number, \r\n" + "        a.defect_screen_number, a.image_judge, a.cell_final_judge, a.uuid, a.pathnname, a.folderpath, a.filename, a.score, a.rank, a.col1, a.col2, a.flag, " + $"        a.bbox, a.insp_start, @user_id, @insp_judge, 0, isnull(a.insp_ng_cd, ''), isnull(a.insp_ng_cause, '') \r\n" + "   from tb_cur_product a with(nolock), \r\n        tb_enviroment b with(nolock) \r\n where a.j_file_name = @j_file_name \r\n   and a.insp_eqp_id = @insp_eqp_id \r\n   and (a.insp_state is null or a.insp_state != ' ') \r\n   and a.flag = @flag    and b.code1 = 'FTP' \r\n    and b.code2 like 'DFS_CLU%' \r\n    and a.pathnname like concat('%', b.code2, '%') ", ("@user_id", user_id), ("@insp_judge", insp_judge), ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag));
		}

		internal static Queries.QueryStruct UpdateCurProduct(this SKIP msg, string user_id, string j_file_name, string flag, string insp_eqp_id, string state)
		{
			// Sets every row of the group that is not already in state ' ' to the given state,
			// with judge 'K', and stamps the start, inspection and update times with the skipping
			// user.
			return new Queries.QueryStruct("update tb_cur_product \r\n" + "  set insp_state = @state, \r\n" + "      insp_start = SYSDATETIME(), \r\n" + "      insp_user = @user_id, \r\n" + "      insp_time = SYSDATETIME(), \r\n" + "      insp_judge = 'K', \r\n" + "      update_time = SYSDATETIME() \r\n" + "   from tb_cur_product with(nolock) \r\n" + "where j_file_name = @j_file_name \r\n" + "  and insp_eqp_id = @insp_eqp_id \r\n" + "  and (insp_state is null or insp_state != ' ') \r\n" + "  and flag = @flag \r\n", ("@state", state), ("@user_id", user_id), ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag));
		}

		internal static Queries.QueryStruct SelectCount(this SKIP msg, string j_file_name, string insp_eqp_id, string flag)
		{
			return new Queries.QueryStruct("  select count(*) \r\n" + "   from tb_cur_product with(nolock) \r\n" + "where j_file_name like concat(@j_file_name, '%') \r\n" + "  and insp_eqp_id = @insp_eqp_id \r\n" + "  and (insp_state is null or insp_state is not null) \r\n" + "  and flag = @flag \r\n", ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag));
		}

		internal static Queries.QueryStruct InsertSkipData(this SKIP msg, string user_id, string j_file_name, string insp_eqp_id, string flag)
		{
			// This subquery counts the group's rows at insert time and stores that number as
			// tot_count.
			string countQuery = "  select count(*) \r\n" + "   from tb_cur_product with(nolock) \r\n" + "where j_file_name = @j_file_name \r\n" + "  and insp_eqp_id = @insp_eqp_id \r\n" + "  and flag = @flag ";

			// The insert is guarded by not exists, so a second skip of the same group adds
			// nothing. The same values are bound twice, as @new_* for the inserted row and as the
			// plain names for the guard.
			return new Queries.QueryStruct("insert into tb_skip_data(j_file_name, insp_eqp_id, flag, is_rpt_spc, tot_count, insp_user, cr_time) \r\n" + $" select @new_j_file_name, @new_insp_eqp_id, @new_flag, 'N', ({countQuery}), @user_id, SYSDATETIME() \r\n" + "   where not exists ( select 1 \r\n" + "                        from tb_skip_data a with(nolock) \r\n" + "                      where a.j_file_name = @j_file_name \r\n" + "                        and a.insp_eqp_id = @insp_eqp_id \r\n" + "                        and a.flag = @flag ) \r\n", ("@new_j_file_name", j_file_name), ("@new_insp_eqp_id", insp_eqp_id), ("@new_flag", flag), ("@user_id", user_id), ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag));
		}

		internal static Queries.QueryStruct InsertSkipHist(this SKIP msg, string user_id, string j_file_name, string insp_eqp_id, string flag)
		{
			// Writes a single history row for the skipped group. It carries the file name,
			// equipment, flag, user and judge 'K', with empty strings and zeros in the other
			// columns.
			return new Queries.QueryStruct("insert into tb_hist_product(insp_time, j_file_name, eqp_id, insp_eqp_id, lot_id, cell_id, img_create_time, ftp_path, vision_type, defect_camera_location, defect_camara_number, defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath, [filename], score, [rank], col1, col2, flag, bbox, insp_start, insp_user, insp_judge, insp_end_cd, insp_ng_cd, insp_ng_cause) \r\n" + $"values(SYSDATETIME(), @j_file_name, '', @insp_eqp_id, '', '', '', '', '', '', " + "0, 0, '', '', '', '', '', '', 0, 0, '', '', " + $"@flag, '', SYSDATETIME(), @user_id, 'K', 0, '', '') ", ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag), ("@user_id", user_id));
		}

		/// <summary>
		/// Builds the same completion check as SKIP.SelectCompleteWork, but its parameters are
		/// ordered (j_file_name, insp_eqp_id, flag), whereas the SKIP overload takes flag before
		/// insp_eqp_id.
		/// </summary>
		internal static Queries.QueryStruct SelectCompleteWork(this HOLD msg, string j_file_name, string insp_eqp_id, string flag)
		{
			return new Queries.QueryStruct(" select trim(max(reason)) \r\n" + "   from ( select 'Y' reason \r\n" + "            from tb_del_reserve_cur_product dc with (nolock)  \r\n" + "          where dc.j_file_name = @j_file_name \r\n" + "            and dc.insp_eqp_id = @insp_eqp_id \r\n" + "            and dc.flag = @flag \r\n" + "           union all \r\n" + "          select is_rpt_spc \r\n" + "            from tb_skip_data sk with(nolock) \r\n" + "          where sk.j_file_name = @j_file_name \r\n" + "            and sk.insp_eqp_id = @insp_eqp_id \r\n" + "            and sk.flag = @flag \r\n" + "           union all \r\n" + "          select convert(char, count(*)) \r\n" + "            from tb_cur_product cur with(nolock) \r\n" + "          where cur.j_file_name = @j_file_name \r\n" + "            and cur.insp_eqp_id = @insp_eqp_id \r\n" + "            and cur.insp_state is not null  \r\n" + "             and cur.insp_state in ('E', 'K') \r\n" + "            and cur.flag = @flag \r\n" + "             and not exists ( select 1 \r\n" + "                                from tb_cur_product c with(nolock) \r\n" + "                               where c.j_file_name = cur.j_file_name \r\n" + "                                 and c.insp_eqp_id = cur.insp_eqp_id \r\n" + "                                 and (c.insp_state is null or c.insp_state not in ('E', 'K')) \r\n" + "                                 and c.flag = cur.flag ) ) t \r\n", ("@j_file_name", j_file_name), ("@insp_eqp_id", insp_eqp_id), ("@flag", flag));
		}

		internal static string SelectInspectionData(this HOLD msg, string insp_eqp_id, string user_id)
		{
			// Counts the equipment's rows in states 'R', 'H' or 'K' whose insp_user is another
			// user. Rows with a null insp_user fail the != test and are not counted.
			return " select count(*) cnt \r\n" + "   from tb_cur_product \r\n" + " where insp_eqp_id = '" + insp_eqp_id + "' \r\n" + "   and insp_state in ('R', 'H', 'K') \r\n" + "   and insp_user != '" + user_id + "' \r\n";
		}

		internal static Queries.QueryStruct UpdateCurProduct(this HOLD msg, string j_file_name, string img_create_time, string cell_id, string uuid, string state)
		{
			// Only uuid selects the row. The state is written into the text between quotes.
			return new Queries.QueryStruct("update tb_cur_product \r\n" + "  set insp_state = '" + state + "', \r\n" + "      update_time = SYSDATETIME() \r\n" + "where uuid = @uuid", ("@uuid", uuid));
		}

		internal static Queries.QueryStruct InsertProductHist(this REND msg, string lot_id, string tray_id, string product_id, string product_judge, int end_code, string user_id, string pMessage)
		{
			// Copies the current product into history with the given judgement, user and message.
			// end_code is written in as a literal. This insert must run before DeleteProduct
			// removes the row.
			return new Queries.QueryStruct("insert into tb_hist_product(req_time, eqp_id, insp_time, comp_time, model, lot_id, tray_id, product_id, review_pc_ip, judge, end_code, user_id, message) \r\n" + " select req_time, eqp_id, insp_time, SYSDATETIME(), model, lot_id, tray_id, product_id, review_pc_ip, @product_judge, " + end_code + ", @user_id, @message \r\n" + "   from tb_cur_product with(nolock) \r\n" + " where lot_id = @lot_id \r\n" + "   and tray_id = @tray_id \r\n" + "   and product_id = @product_id \r\n", ("@product_judge", product_judge), ("@user_id", user_id), ("@message", pMessage), ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		internal static Queries.QueryStruct InsertProductHist(this REND msg, string user_id, string j_file_name, string img_create_time, string cell_id, string uuid, string ftp_path, string insp_judge, string insp_ng_cd, string insp_cause, string end_cd)
		{
			// A non-empty user_id replaces insp_user. An empty one keeps the user already stored
			// on the current row, because the column itself is selected. user_id must not be null,
			// because its Length is read.
			return new Queries.QueryStruct("insert into tb_hist_product(insp_time, j_file_name, eqp_id, insp_eqp_id, lot_id, cell_id, img_create_time, ftp_path, vision_type, defect_camera_location, defect_camara_number, \r\n" + "defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath, filename, score, rank, col1, col2, flag, bbox, insp_start, insp_user, \r\n" + "insp_judge, insp_end_cd, insp_ng_cd, insp_ng_cause) \r\n" + $" select SYSDATETIME(), @j_file_name, eqp_id, insp_eqp_id, lot_id, @cell_id, @img_create_time, @ftp_path, vision_type, defect_camera_location, defect_camara_number, \r\n" + "        defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath, filename, score, rank, col1, col2, flag, bbox, insp_start, " + "        " + ((user_id.Length > 0) ? "@user_id" : "insp_user") + $", @insp_judge, @end_cd, @insp_ng_cd, @insp_cause \r\n" + "   from tb_cur_product with(nolock) \r\n" + " where uuid = @uuid", ("@user_id", user_id), ("@j_file_name", j_file_name), ("@cell_id", cell_id), ("@img_create_time", img_create_time), ("@ftp_path", ftp_path), ("@insp_judge", insp_judge), ("@end_cd", end_cd), ("@insp_ng_cd", insp_ng_cd), ("@insp_cause", insp_cause), ("@uuid", uuid));
		}

		internal static Queries.QueryStruct UpdateCurProduct(this REND msg, string user_id, string j_file_name, string img_create_time, string cell_id, string uuid, string insp_judge, string insp_ng_cd, string insp_cause, string end_cd)
		{
			// Closes the cell: insp_state becomes 'E' along with its judgement, codes and cause.
			// The user rule is the same as in the REND InsertProductHist: an empty user_id keeps
			// the stored insp_user.
			return new Queries.QueryStruct("update tb_cur_product \r\n" + "  set insp_state = 'E', \r\n" + "      insp_user = " + ((user_id.Length > 0) ? "@user_id" : "insp_user") + ", \r\n" + "      insp_time = sysdatetime(), \r\n" + "      insp_judge = @insp_judge, \r\n" + "      insp_end_cd = @end_cd, \r\n" + "      insp_ng_cd = @insp_ng_cd, \r\n" + "      insp_ng_cause = @insp_cause, \r\n" + "      update_time = SYSDATETIME() \r\n" + "where uuid = @uuid \r\n", ("@user_id", user_id), ("@insp_judge", insp_judge), ("@end_cd", end_cd), ("@insp_ng_cd", insp_ng_cd), ("@insp_cause", insp_cause), ("@uuid", uuid));
		}

		internal static Queries.QueryStruct DeleteProduct(this REND msg, string lot_id, string tray_id, string product_id)
		{
			// Matches on lot, tray and product only, so it deletes the product under whatever
			// equipment holds it.
			return new Queries.QueryStruct($" delete from tb_cur_product where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id ", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		internal static Queries.QueryStruct UpdateProduct(this RREQ_R msg, string lot_id, string tray_id, string product_id, string pMessage = "")
		{
			// When SystemType is 1, the product is set to state 'R' and given the message.
			// Otherwise the stored procedure dbo.working receives only the message, and the lot,
			// tray and product ids are not passed to it.
			if (Engine.Instance.SystemType == 1)
			{
				return new Queries.QueryStruct(" update tb_cur_product \r\n" + "             set state = 'R', \r\n" + "                message = @message \r\n" + $"          where lot_id = @lot_id \r\n" + $"            and tray_id = @tray_id \r\n" + $"            and product_id = @product_id \r\n", ("@message", pMessage), ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
			}

			return new Queries.QueryStruct("exec dbo.working @message", ("@message", pMessage));
		}

		internal static Queries.QueryStruct DeleteProduct(this RREQ_R msg, string lot_id, string tray_id, string product_id, string eqp_id)
		{
			return new Queries.QueryStruct("delete from tb_cur_product \r\n" + $"where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id and eqp_id = @eqp_id \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct InsertProductHist(this RREQ_R msg, string lot_id, string tray_id, string product_id, string product_judge, int end_code, string user_id)
		{
			// Keeps the message already stored on the current row instead of taking a new one.
			// end_code is written in as a literal.
			return new Queries.QueryStruct("insert into tb_hist_product(req_time, eqp_id, insp_time, comp_time, model, lot_id, tray_id, product_id, review_pc_ip, judge, end_code, user_id, message) \r\n" + $" select req_time, eqp_id, insp_time, SYSDATETIME(), model, lot_id, tray_id, product_id, review_pc_ip, @product_judge, {end_code}, @user_id, message \r\n" + "   from tb_cur_product \r\n" + $" where lot_id = @lot_id \r\n" + $"   and tray_id = @tray_id \r\n" + $"   and product_id = @product_id \r\n", ("@product_judge", product_judge), ("@user_id", user_id), ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		internal static Queries.QueryStruct InsertUser(this USER msg, string pUserID, string pPassword, string pName, string pDepart, string pGroup, string pMemo, string pActUser)
		{
			// User creation is left to dbo.createuser. The parameters are listed in the order that
			// the exec text names them.
			return new Queries.QueryStruct($"exec dbo.createuser @user_id, @password, @name, @depart, @group, @memo, @act_user", ("@user_id", pUserID), ("@password", pPassword), ("@name", pName), ("@depart", pDepart), ("@group", pGroup), ("@memo", pMemo), ("@act_user", pActUser));
		}

		internal static Queries.QueryStruct UpdateUser(this USER msg, string pUserID, string pPassword, string pName, string pDepart, string pGroup, string pMemo, string pActUser)
		{
			return new Queries.QueryStruct($"exec dbo.updateuser @user_id, @password, @name, @depart, @group, @memo, @act_user", ("@user_id", pUserID), ("@password", pPassword), ("@name", pName), ("@depart", pDepart), ("@group", pGroup), ("@memo", pMemo), ("@act_user", pActUser));
		}

		internal static Queries.QueryStruct DeleteUser(this USER msg, string pUserID, string pActUser)
		{
			return new Queries.QueryStruct($"exec dbo.deleteuser @user_id, @act_user", ("@user_id", pUserID), ("@act_user", pActUser));
		}

		/// <summary>
		/// pType1 is placed inside in(...) exactly as given, so the caller passes an already quoted
		/// list. Example: "'LIMIT_TIME','SHORTCUT_KEY'".
		/// </summary>
		internal static string DeleteBasisInfo(this RVIF msg, string pIP, string pType1)
		{
			return $"delete from tb_review_info where review_pc_ip in ('{pIP}') and type1 in ({pType1}) ";
		}

		/// <summary>
		/// Builds one multi-row insert of review PC settings. Limit times take keys from index 0
		/// upward, and shortcut keys take keys from shortcutOffset upward. Values are written
		/// without quotes, so they are read as numbers.
		/// </summary>
		internal static string InsertBasisInfo(this RVIF msg, string pIP, string[] pLimitTimes, string[] pShortcutKeys)
		{
			string query = "insert into tb_review_info(review_pc_ip, type1, type2, value_i) \r\n" + "Values";
			(string, string)[] keys;
			int shortcutOffset;

			// With SystemType 1 the table holds 2 limit times and 5 shortcut keys. Otherwise it
			// holds 1 limit time and 3 shortcut keys.
			if (Engine.Instance.SystemType == 1)
			{
				keys = new (string, string)[]
				{
					("LIMIT_TIME", "JUDGEMENT"),
					("LIMIT_TIME", "CONFIRM"),
					("SHORTCUT_KEY", "SIDE1"),
					("SHORTCUT_KEY", "SIDE2"),
					("SHORTCUT_KEY", "TOP"),
					("SHORTCUT_KEY", "BOTTOM"),
					("SHORTCUT_KEY", "INSP_END")
				};
				shortcutOffset = 2;
			}
			else
			{
				keys = new (string, string)[]
				{
					("LIMIT_TIME", "CONFIRM"),
					("SHORTCUT_KEY", "OK"),
					("SHORTCUT_KEY", "NG"),
					("SHORTCUT_KEY", "POPUP")
				};
				shortcutOffset = 1;
			}

			int i = 0;
			// Example for SystemType 1: two limit times produce the JUDGEMENT and CONFIRM rows. A
			// third limit time would take the SIDE1 key, and a limit time past the end of the
			// table throws IndexOutOfRangeException.
			while (i < pLimitTimes.Length)
			{
				var key = keys[i];
				query += $"{((i == 0) ? "" : ",\r\n")}('{pIP}', '{key.Item1}', '{key.Item2}', {pLimitTimes[i]})";
				i++;
			}
			i = 0;
			// Shortcut keys are offset past the limit-time entries. Example with offset 1:
			// shortcut 0 becomes OK and shortcut 2 becomes POPUP. A fourth shortcut runs past the
			// table and throws.
			while (i < pShortcutKeys.Length)
			{
				var key = keys[i + shortcutOffset];
				query += $",\r\n('{pIP}', '{key.Item1}', '{key.Item2}', {pShortcutKeys[i]}) ";
				i++;
			}
			return query;
		}

		internal static string InsertBasisInfoSound(this RVIF msg, string pIP, string pFileName)
		{
			// The statement expects the caller to bind @file_data with the sound file's contents.
			return "insert into tb_review_info(review_pc_ip, type1, type2, value_s, value_o) \r\n" + "Values" + $"('{pIP}', 'SOUND', 'START', '{((pFileName.Length > 50) ? pFileName.Substring(0, 49) : pFileName)}', @file_data) \r\n";
		}

		internal static string Add(this EPIF msg, string pEqpID, string pFTPPath, string pCreateUser, string pCreatePCIP, string pMemo)
		{
			// When SystemType is 1, the FTP path is stored and the state starts at 'N'. Otherwise
			// both columns are left out of the insert.
			if (Engine.Instance.SystemType == 1)
			{
				return "insert into tb_eqp_list(eqp_id, ftp_path, state, create_time, create_user, create_pc_ip, comment) \r\n" + $"values('{pEqpID}', '{pFTPPath}', 'N', SYSDATETIME(), '{pCreateUser}', '{pCreatePCIP}', '{pMemo}') ";
			}

			return "insert into tb_eqp_list(eqp_id, create_time, create_user, create_pc_ip, comment) \r\n" + $"values('{pEqpID}', SYSDATETIME(), '{pCreateUser}', '{pCreatePCIP}', '{pMemo}') ";
		}

		internal static string Delete(this EPIF msg, string pEqpID)
		{
			return $"delete from tb_eqp_list where eqp_id = '{pEqpID}' ";
		}

		internal static string DeleteHist(this EPIF msg, string pEqpID, string pDelUser, string pDelPCIP)
		{
			// The same eqp_id condition is shared by both history variants.
			string condition = $"eqp_id = '{pEqpID}' \r\n";

			// The column list must match the columns that exist for the system type: loc_id,
			// ftp_path and eqp_ip are copied only when SystemType is 1. This insert reads
			// tb_eqp_list, so it runs before Delete.
			if (Engine.Instance.SystemType == 1)
			{
				return $"insert into tb_eqp_del_hist(txn_time, eqp_id, loc_id, ftp_path, eqp_ip, create_time, create_user, create_pc_ip, " + $"                               update_time, update_user, update_pc_ip, comment, del_user, del_pc_ip) \r\n" + $" select SYSDATETIME(), eqp_id, loc_id, ftp_path, eqp_ip, create_time, create_user, create_pc_ip, " + $"        update_time, update_user, update_pc_ip, comment,'{pDelUser}', '{pDelPCIP}' \r\n" + "   from tb_eqp_list \r\n" + "  where " + condition;
			}

			return $"insert into tb_eqp_del_hist(txn_time, eqp_id, create_time, create_user, create_pc_ip, " + $"                               update_time, update_user, update_pc_ip, comment, del_user, del_pc_ip) \r\n" + $" select SYSDATETIME(), eqp_id, create_time, create_user, create_pc_ip, " + $"        update_time, update_user, update_pc_ip, comment,'{pDelUser}', '{pDelPCIP}' \r\n" + "   from tb_eqp_list \r\n" + "  where " + condition;
		}

		internal static string DeleteDispatchHist(this EPIF msg, string pEqpID, string pDelUser, string pDelPCIP)
		{
			// Archives every dispatch row of the equipment together with the deleting user and PC.
			// It must run before DeleteDispatch removes those rows.
			return "insert into tb_dispatch_del_hist(txn_time, eqp_id, review_pc_ip, create_time, create_user, create_pc_ip, comment, del_user, del_pc_ip) \r\n" + $" select SYSDATETIME(), eqp_id, review_pc_ip, create_time, create_user, create_pc_ip, comment, '{pDelUser}', '{pDelPCIP}' \r\n" + "   from tb_dispatch_eqp \r\n" + $"  where eqp_id = '{pEqpID}' \r\n";
		}

		internal static string DeleteDispatch(this EPIF msg, string pEqpID)
		{
			return $"delete from tb_dispatch_eqp where eqp_id = '{pEqpID}' ";
		}

		internal static string ExistID(this EPIF msg, string pEqpID)
		{
			return $"select 1 from tb_eqp_list where eqp_id = '{pEqpID}' ";
		}

		internal static string Update(this EPIF msg, string pEqpID, string pFTPPath, string pUpdateUser, string pUpdatePCIP, string pMemo)
		{
			if (Engine.Instance.SystemType == 1)
			{
				return $"update tb_eqp_list \r\n" + $"      set ftp_path = '{pFTPPath}', \r\n" + $"          comment = '{pMemo}', \r\n" + "          update_time = SYSDATETIME(), \r\n" + $"          update_user = '{pUpdateUser}', \r\n" + $"          update_pc_ip = '{pUpdatePCIP}' \r\n" + $"    where eqp_id = '{pEqpID}' ";
			}

			return $"update tb_eqp_list \r\n" + $"      set comment = '{pMemo}', \r\n" + "          update_time = SYSDATETIME(), \r\n" + $"          update_user = '{pUpdateUser}', \r\n" + $"          update_pc_ip = '{pUpdatePCIP}' \r\n" + $"    where eqp_id = '{pEqpID}' ";
		}

		internal static string SelectReviewIP(this EPIF msg, string eqp_id)
		{
			// Lists the review PCs dispatched to the equipment. The join keeps only equipment that
			// still exists in tb_eqp_list.
			return "select a.review_pc_ip \r\n           from tb_dispatch_eqp a, tb_eqp_list b \r\n         where a.eqp_id = '" + eqp_id + "' and a.eqp_id = b.eqp_id \r\n";
		}

		internal static string Add(this RPIF msg, string pRPCIP, string pRPCID, string pCreateUser, string pCreatePCIP, string pMemo)
		{
			// A new review PC starts in state 'N'. RPIF.ExistIP and RPIF.ExistID are there to
			// check the IP and the id for duplicates first.
			return "insert into tb_review_pc(review_pc_ip, id, state, create_time, create_user, create_pc_ip, comment) \r\n" + $"values('{pRPCIP}', '{pRPCID}', 'N', SYSDATETIME(), '{pCreateUser}', '{pCreatePCIP}', '{pMemo}') ";
		}

		internal static string Delete(this RPIF msg, string pRPCIP)
		{
			return $"delete from tb_review_pc where review_pc_ip = '{pRPCIP}' ";
		}

		internal static string DeleteHist(this RPIF msg, string pRPCIP, string pDelUser, string pDelPCIP)
		{
			string condition = $"review_pc_ip = '{pRPCIP}' \r\n";

			// The IP is written from the argument instead of the column. Because the where clause
			// matches on that same IP, the stored value is the same.
			return $"insert into tb_review_pc_del_hist(txn_time, review_pc_ip, id, create_time, create_user, create_pc_ip, " + $"                               update_time, update_user, update_pc_ip, state, last_insp_time, comment, del_user, del_pc_ip) \r\n" + $" select SYSDATETIME(), '{pRPCIP}', id, create_time, create_user, create_pc_ip, update_time, update_user, update_pc_ip, " + $"        state, last_insp_time, comment,'{pDelUser}', '{pDelPCIP}' \r\n" + $"   from tb_review_pc \r\n" + $"  where " + $"{condition}";
		}

		internal static string DeleteDispatchHist(this RPIF msg, string pRPCIP, string pDelUser, string pDelPCIP)
		{
			// Archives every dispatch row of the review PC. Unlike DeleteDispatch, it also copies
			// rows with an empty eqp_id.
			return "insert into tb_dispatch_del_hist(txn_time, eqp_id, review_pc_ip, create_time, create_user, create_pc_ip, comment, del_user, del_pc_ip) \r\n" + $" select SYSDATETIME(), eqp_id, review_pc_ip, create_time, create_user, create_pc_ip, comment, '{pDelUser}', '{pDelPCIP}' \r\n" + "   from tb_dispatch_eqp \r\n" + $"  where review_pc_ip = '{pRPCIP}' \r\n";
		}

		internal static string DeleteDispatch(this RPIF msg, string pRPCIP)
		{
			// Only dispatch rows with a non-empty eqp_id are removed.
			return $"delete from tb_dispatch_eqp where eqp_id != '' and review_pc_ip = '{pRPCIP}' ";
		}

		internal static string ExistIP(this RPIF msg, string pRPCIP)
		{
			return $"select 1 from tb_review_pc where review_pc_ip = '{pRPCIP}' ";
		}

		internal static string ExistID(this RPIF msg, string pRPCID)
		{
			return $"select 1 from tb_review_pc where id = '{pRPCID}' ";
		}

		internal static string Update(this RPIF msg, string pRPCIP, string pRPCID, string pUpdateUser, string pUpdatePCIP, string pMemo)
		{
			// The IP is the key and cannot be changed here. Only the id, comment and audit columns
			// are updated.
			return $"update tb_review_pc \r\n" + $"      set id = '{pRPCID}', \r\n" + $"          comment = '{pMemo}', \r\n" + "          update_time = SYSDATETIME(), \r\n" + $"          update_user = '{pUpdateUser}', \r\n" + $"          update_pc_ip = '{pUpdatePCIP}' \r\n" + $"    where review_pc_ip = '{pRPCIP}' ";
		}

		internal static Queries.QueryStruct Add(this DSIF msg, string pEqpID, string[] pAddRPCList, string pCreateUser, string pCreatePCIP)
		{
			// Each review PC gets its own @rpcN placeholder. The index N matches the name that
			// RPCParameters gives the same list entry. Example: two IPs give (@eqp_id, @rpc0,
			// ...),(@eqp_id, @rpc1, ...).
			string values = string.Join(",", Enumerable.Select(pAddRPCList, (string _rpc, int _i) => $"(@eqp_id, @rpc{_i}, SYSDATETIME(), @create_user, @create_pc_ip)"));

			return new Queries.QueryStruct("insert into tb_dispatch_eqp(eqp_id, review_pc_ip, create_time, create_user, create_pc_ip) \r\n" + "values" + values, new (string, object)[] { ("@eqp_id", pEqpID), ("@create_user", pCreateUser), ("@create_pc_ip", pCreatePCIP) }.Concat(RPCParameters(pAddRPCList)).ToArray());
		}

		internal static Queries.QueryStruct Delete(this DSIF msg, string pEqpID, string pRPCIPList)
		{
			(string, object)[] rpc = RPCParameters(pRPCIPList.Replace("'", "").Split(','));
			return new Queries.QueryStruct($"delete from tb_dispatch_eqp where eqp_id = @eqp_id and review_pc_ip in ({string.Join(", ", rpc.Select(_p => _p.Item1))}) ", new (string, object)[] { ("@eqp_id", pEqpID) }.Concat(rpc).ToArray());
		}

		internal static Queries.QueryStruct DeleteHist(this DSIF msg, string pEqpID, string pRPCIPList, string pDelUser, string pDelPCIP)
		{
			(string, object)[] rpc = RPCParameters(pRPCIPList.Replace("'", "").Split(','));
			// Takes the same IP list as Delete and must run before it, because it reads the rows
			// that Delete removes.
			return new Queries.QueryStruct("insert into tb_dispatch_del_hist(txn_time, eqp_id, review_pc_ip, create_time, create_user, create_pc_ip, comment, del_user, del_pc_ip) \r\n" + $" select SYSDATETIME(), eqp_id, review_pc_ip, create_time, create_user, create_pc_ip, comment, @del_user, @del_pc_ip \r\n" + "   from tb_dispatch_eqp \r\n" + $"  where eqp_id = @eqp_id \r\n" + $"    and review_pc_ip in ({string.Join(", ", rpc.Select(_p => _p.Item1))}) \r\n", new (string, object)[] { ("@del_user", pDelUser), ("@del_pc_ip", pDelPCIP), ("@eqp_id", pEqpID) }.Concat(rpc).ToArray());
		}

		/// <summary>리뷰PC 주소 목록의 파라미터 (@rpc0, @rpc1, ...)</summary>
		private static (string, object)[] RPCParameters(string[] pRPCList)
		{
			// Entry i becomes @rpc{i} with surrounding whitespace trimmed. Entries are not
			// de-duplicated, so a repeated IP gets two parameters.
			return pRPCList.Select((_rpc, _i) => ($"@rpc{_i}", (object)_rpc.Trim())).ToArray();
		}

		internal static Queries.QueryStruct CheckAdmin(this CADM msg, string pUserID, string pPassword)
		{
			// The admin check is left to dbo.checkadmin. Its result is whatever the procedure
			// returns.
			return new Queries.QueryStruct($"exec dbo.checkadmin @user_id, @password", ("@user_id", pUserID), ("@password", pPassword));
		}

		internal static Queries.QueryStruct UpdateTime(this S1F1 msg, string eqp_id, string pLocID)
		{
			// Records the location the equipment reported and stamps update_time. An unknown
			// eqp_id changes nothing.
			return new Queries.QueryStruct(" update tb_eqp_list \r\n" + "            set loc_id = @loc_id, \r\n" + "                update_time = SYSDATETIME() \r\n" + "      where eqp_id = @eqp_id \r\n", ("@loc_id", pLocID), ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct SelectReviewIP(this S1F1 msg, string eqp_id)
		{
			return new Queries.QueryStruct("select a.review_pc_ip \r\n" + "           from tb_dispatch_eqp a, tb_eqp_list b \r\n" + "         where a.eqp_id = @eqp_id and a.eqp_id = b.eqp_id \r\n", ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct ExistEqp(this S1F5 msg, string eqp_id)
		{
			return new Queries.QueryStruct($"select 1 from tb_eqp_list where eqp_id = @eqp_id ", ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct SelectReviewIP(this S1F5 msg, string eqp_id)
		{
			return new Queries.QueryStruct("select a.review_pc_ip \r\n" + "           from tb_dispatch_eqp a, tb_eqp_list b \r\n" + "         where a.eqp_id = @eqp_id and a.eqp_id = b.eqp_id \r\n", ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct UpdateEqpInfo(this S1F5 msg, string eqp_id, string eqp_ip, string ros_mode)
		{
			// Stores the equipment IP and writes the ROS mode into the state column.
			return new Queries.QueryStruct(" update tb_eqp_list \r\n" + "            set eqp_ip = @eqp_ip, \r\n" + "            state = @ros_mode, \r\n" + "             update_time = SYSDATETIME() \r\n" + "      where eqp_id = @eqp_id \r\n", ("@eqp_ip", eqp_ip), ("@ros_mode", ros_mode), ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct InsertProductHist(this S6F21 msg, string model, string lot_id, string tray_id, string product_id, string product_judge, int end_code, string eqp_id, string message)
		{
			// Writes a history row for a product that never entered tb_cur_product: insp_time is
			// null, the review PC and user are '', and both req_time and comp_time are now.
			return new Queries.QueryStruct($"insert into tb_hist_product(req_time, eqp_id, insp_time, comp_time, model, lot_id, tray_id, product_id, review_pc_ip, judge, end_code, user_id, message) \r\n" + $" values(SYSDATETIME(), @eqp_id, null, SYSDATETIME(), @model, @lot_id, @tray_id, @product_id, '', @product_judge, @end_code, '', @message)", ("@eqp_id", eqp_id), ("@model", model), ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@product_judge", product_judge), ("@end_code", end_code), ("@message", message));
		}

		internal static Queries.QueryStruct InsertProductCur(this S6F21 msg, string model, string lot_id, string tray_id, string product_id, string eqp_id, string user_ip)
		{
			// A newly dispatched product enters tb_cur_product in state 'W' on the chosen review
			// PC.
			return new Queries.QueryStruct(" insert into tb_cur_product(lot_id, tray_id, product_id, model, eqp_id, req_time, review_pc_ip, state) \r\n" + $" values(@lot_id, @tray_id, @product_id, @model, @eqp_id, SYSDATETIME(), @user_ip, 'W' ) \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@model", model), ("@eqp_id", eqp_id), ("@user_ip", user_ip));
		}

		internal static Queries.QueryStruct DeleteProduct(this S6F21 msg, string lot_id, string tray_id, string product_id, string eqp_id)
		{
			return new Queries.QueryStruct("delete from tb_cur_product \r\n" + $"where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id and eqp_id = @eqp_id \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct IsInspect(this S6F21 msg, string lot_id, string tray_id, string product_id)
		{
			// Returns the eqp_id under which the product is already current. No row means the
			// product is not in tb_cur_product.
			return new Queries.QueryStruct($"select eqp_id from tb_cur_product where lot_id = @lot_id and tray_id = @tray_id and product_id = @product_id ", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id));
		}

		internal static Queries.QueryStruct SelectFtpAddr(this S6F21 msg, string eqp_id)
		{
			return new Queries.QueryStruct(" select ftp_path from tb_eqp_list where eqp_id = @eqp_id ", ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct SelectDispatching(this S6F21 msg, string eqp_id)
		{
			// Ranks the review PCs dispatched to the equipment by their count of current products,
			// then by last inspection time, then by oldest inspection start. Missing times default
			// to 60 days ago, so those PCs sort ahead. Style 120 formats live_time as yyyy-mm-dd
			// hh:mi:ss in 19 characters. Only PCs with a tb_user row appear.
			return new Queries.QueryStruct("select a.review_pc_ip, c.user_id, c.state,  CONVERT(CHAR(19), isnull(c.live_time, dateadd(day, -60, SYSDATETIME()) ), 120) live_time \r\n" + "  from tb_dispatch_eqp a, \r\n" + "       ( select rpc.review_pc_ip,  \r\n" + "                isnull(min(rpc.last_insp_time), dateadd(day, -60, SYSDATETIME())) last_insp_time,  \r\n" + "                isnull(min(cp.insp_time), dateadd(day, -60, SYSDATETIME())) insp_time,  \r\n" + "                count(*) cnt \r\n" + "           from tb_review_pc rpc \r\n" + "                left outer join tb_cur_product cp \r\n" + "                 on rpc.review_pc_ip = cp.review_pc_ip \r\n" + "           group by rpc.review_pc_ip ) b, \r\n" + "       tb_user c \r\n" + "where a.eqp_id = @eqp_id \r\n" + "   and a.review_pc_ip = b.review_pc_ip \r\n" + "   and a.review_pc_ip = c.review_pc_ip \r\n" + " order by b.cnt, last_insp_time, b.insp_time", ("@eqp_id", eqp_id));
		}

		internal static Queries.QueryStruct InsertProductCur(this Dispatcher dispatcher, string model, string lot_id, string tray_id, string product_id, string eqp_id, string user_ip)
		{
			// Builds the same insert as S6F21.InsertProductCur, on the Dispatcher receiver.
			return new Queries.QueryStruct(" insert into tb_cur_product(lot_id, tray_id, product_id, model, eqp_id, req_time, review_pc_ip, state) \r\n" + $" values(@lot_id, @tray_id, @product_id, @model, @eqp_id, SYSDATETIME(), @user_ip, 'W' ) \r\n", ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@model", model), ("@eqp_id", eqp_id), ("@user_ip", user_ip));
		}

		internal static Queries.QueryStruct InsertProductHist(this Dispatcher dispatcher, string model, string lot_id, string tray_id, string product_id, string product_judge, int end_code, string eqp_id, string message)
		{
			return new Queries.QueryStruct("insert into tb_hist_product(req_time, eqp_id, insp_time, comp_time, model, lot_id, tray_id, product_id, review_pc_ip, judge, end_code, user_id, message) \r\n" + $" values(SYSDATETIME(), @eqp_id, null, SYSDATETIME(), @model, @lot_id, @tray_id, @product_id, '', @product_judge, @end_code, '', @message)", ("@eqp_id", eqp_id), ("@model", model), ("@lot_id", lot_id), ("@tray_id", tray_id), ("@product_id", product_id), ("@product_judge", product_judge), ("@end_code", end_code), ("@message", message));
		}

		internal static string UpdateCurProduct(this Dispatcher dispatcher, string j_file_name, string img_create_time, string cell_id, string uuid, string ftp_path, string state, string user_id)
		{
			// Assigns the cell to a user and stamps insp_start. Only uuid selects the row.
			return $"update tb_cur_product \r\n" + $"            set ftp_path = '{ftp_path}', \r\n" + $"                insp_state = '{state}', \r\n" + "                insp_start = SYSDATETIME(), \r\n" + $"                insp_user = '{user_id}', \r\n" + "                update_time = SYSDATETIME() \r\n" + $"          where uuid = '{uuid}' \r\n";
		}

		internal static Queries.QueryStruct UpdateCurProduct(this Dispatcher dispatcher, string uuid, string ftp_path, string state, string user_id)
		{
			Queries.QueryStruct result = new Queries.QueryStruct();
			result.Query = "update tb_cur_product \r\n            set ftp_path = @ftp_path, \r\n                insp_state = @state, \r\n                insp_start = SYSDATETIME(), \r\n                insp_user = @user_id, \r\n                update_time = SYSDATETIME() \r\n          where uuid = @uuid \r\n";

			// Each parameter is declared as VarChar, whereas the tuple constructor of QueryStruct
			// leaves SqlParameter to infer NVarChar from a string value.
			result.Parameters = new System.Data.SqlClient.SqlParameter[4]
			{
				new System.Data.SqlClient.SqlParameter
				{
					ParameterName = "@ftp_path",
					SqlDbType = SqlDbType.VarChar,
					Value = ftp_path
				},
				new System.Data.SqlClient.SqlParameter
				{
					ParameterName = "@state",
					SqlDbType = SqlDbType.VarChar,
					Value = state
				},
				new System.Data.SqlClient.SqlParameter
				{
					ParameterName = "@user_id",
					SqlDbType = SqlDbType.VarChar,
					Value = user_id
				},
				new System.Data.SqlClient.SqlParameter
				{
					ParameterName = "@uuid",
					SqlDbType = SqlDbType.VarChar,
					Value = uuid
				}
			};

			return result;
		}

		internal static string UpdateCurProduct(this Dispatcher dispatcher, string user_id, string j_file_name, string img_create_time, string cell_id, string uuid, string insp_judge, string insp_cause, string end_cd)
		{
			// end_cd is written without quotes, so it must be numeric text. The cell is closed in
			// state 'E'.
			return "update tb_cur_product \r\n" + $"  set insp_state = 'E', \r\n" + $"      insp_user = '{user_id}', \r\n" + "      insp_time = sysdatetime(), \r\n" + $"      insp_judge = '{insp_judge}', \r\n" + $"      insp_end_cd = {end_cd}, \r\n" + $"      insp_ng_cause = '{insp_cause}', \r\n" + "      update_time = SYSDATETIME() \r\n" + $"where uuid = '{uuid}' \r\n";
		}

		internal static Queries.QueryStruct UpdateCurProductStateNull(this Dispatcher dispatcher, string j_file_name, string img_create_time, string cell_id, string uuid)
		{
			// Clears the state, start time and user, so the cell is no longer assigned to anyone.
			// Only uuid is used.
			return new Queries.QueryStruct($"update tb_cur_product \r\n" + $"            set insp_state = null, \r\n" + $"                insp_start = null, \r\n" + $"                insp_user = null, \r\n" + $"                update_time = SYSDATETIME() \r\n" + $"          where uuid = @uuid \r\n", ("@uuid", uuid));
		}

		internal static Queries.QueryStruct SelectOldWaitJudgeData(this Dispatcher dispatcher, string user_id)
		{
			// The cell selection is left to the table-valued function getOldWaitCell.
			return new Queries.QueryStruct($" select * from getOldWaitCell(@user_id)", ("@user_id", user_id));
		}

		internal static Queries.QueryStruct SelectDispatching(this Dispatcher dispatcher, string eqp_id)
		{
			string result = string.Empty;

			// When SystemType is 1, the ranking query is the same as S6F21.SelectDispatching.
			// Otherwise the table-valued function getWorkCell2 chooses the cells. Both forms bind
			// @eqp_id.
			if (Engine.Instance.SystemType == 1)
			{
				result = "select a.review_pc_ip, c.user_id, c.state,  CONVERT(CHAR(19), isnull(c.live_time, dateadd(day, -60, SYSDATETIME()) ), 120) live_time \r\n" + "  from tb_dispatch_eqp a, \r\n" + "       ( select rpc.review_pc_ip,  \r\n" + "                isnull(min(rpc.last_insp_time), dateadd(day, -60, SYSDATETIME())) last_insp_time,  \r\n" + "                isnull(min(cp.insp_time), dateadd(day, -60, SYSDATETIME())) insp_time,  \r\n" + "                count(*) cnt \r\n" + "           from tb_review_pc rpc \r\n" + "                left outer join tb_cur_product cp \r\n" + "                 on rpc.review_pc_ip = cp.review_pc_ip \r\n" + "           group by rpc.review_pc_ip ) b, \r\n" + "       tb_user c \r\n" + "where a.eqp_id = @eqp_id \r\n" + "   and a.review_pc_ip = b.review_pc_ip \r\n" + "   and a.review_pc_ip = c.review_pc_ip \r\n" + " order by b.cnt, last_insp_time, b.insp_time";
			}
			else
			{
				result = " select * from getWorkCell2(@eqp_id)";
			}
			return new Queries.QueryStruct(result, ("@eqp_id", eqp_id));
		}

		/// <summary>
		/// Counts held cells ('H') per group for a user whose state is 'Y'. An empty j_file_name,
		/// eqp_id or flag filter becomes an is not null condition instead of an equality test. None
		/// of the three may be null, because each Length is read.
		/// </summary>
		internal static string SelectHoldProduct(this Dispatcher dispatcher, string user_id, string j_file_name, string eqp_id, string flag)
		{
			string query = "  select b.j_file_name, b.insp_eqp_id, b.flag, count(*) cnt \r\n" + "    from tb_user a with(nolock), tb_cur_product b with(nolock) \r\n" + "  where a.user_id = '" + user_id + "' \r\n" + "     and a.state = 'Y' \r\n";

			if (j_file_name.Length > 0)
			{
				query = query + "    and b.j_file_name = '" + j_file_name + "' \r\n";
			}
			else
			{
				query += "    and b.j_file_name is not null \r\n";
			}

			if (eqp_id.Length > 0)
			{
				query = query + "    and b.insp_eqp_id = '" + eqp_id + "' \r\n";
			}
			else
			{
				query += "    and b.insp_eqp_id is not null \r\n";
			}

			query += "    and b.insp_state = 'H' \r\n";

			if (flag.Length > 0)
			{
				query = query + "    and b.flag = '" + flag + "' \r\n";
			}
			else
			{
				query += "    and b.flag is not null \r\n";
			}

			query += "    and b.insp_user = a.user_id \r\n  group by b.j_file_name, b.insp_eqp_id, b.flag";

			return query;
		}

		internal static string InsertProductHist(this Dispatcher dispatcher, string user_id, string j_file_name, string img_create_time, string cell_id, string uuid, string ftp_path, string insp_judge, string insp_cause, string end_cd)
		{
			// insp_ng_cd is not among the copied columns. The user, judgement, end code and cause
			// are written as quoted literals.
			return "insert into tb_hist_product(insp_time, j_file_name, eqp_id, insp_eqp_id, lot_id, cell_id, img_create_time, ftp_path, vision_type, defect_camera_location, defect_camara_number, \r\n" + "defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath, filename, score, rank, col1, col2, flag, bbox, insp_start, insp_user, \r\n" + "insp_judge, insp_end_cd, insp_ng_cause) \r\n" + $" select SYSDATETIME(), '{j_file_name}', eqp_id, insp_eqp_id, lot_id, '{cell_id}', '{img_create_time}', '{ftp_path}', vision_type, defect_camera_location, defect_camara_number, \r\n" + "        defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath, filename, score, rank, col1, col2, flag, bbox, insp_start, '" + user_id + "', \r\n" + $"        '{insp_judge}', '{end_cd}', '{insp_cause}' \r\n" + "   from tb_cur_product with(nolock) \r\n" + " where uuid = '" + uuid + "' \r\n";
		}

		internal static string DeleteProduct(this Dispatcher dispatcher, string j_file_name, string img_create_time, string cell_id)
		{
			// Deletes by file name, image time and cell id, not by uuid, so every row that matches
			// all three is removed.
			return $" delete from tb_cur_product where j_file_name = '{j_file_name}' and img_create_time = '{img_create_time}' and cell_id = '{cell_id}' ";
		}

		internal static string SelectConnectedUser(this RESN msg, string user_ip)
		{
			// Lists the users whose stored review PC is a different one from this IP. Users with a
			// null review_pc_ip fail the != test and are left out.
			return " select user_id, review_pc_ip \r\n" + "  from tb_user \r\n" + " where review_pc_ip != '" + user_ip + "' ";
		}

		internal static string SelectReasonSortIdx(string eqp_id)
		{
			// max returns null when the equipment has no reasons.
			return " select max(sort_idx) sort_idx \r\n" + "   from tb_reason \r\n" + " where insp_eqp_id = '" + eqp_id + "' ";
		}

		internal static string InsertReason(string r_type, string reason)
		{
			return " insert into tb_reason(r_type, reason) \r\n" + $" values('{r_type}', '{reason}') ";
		}

		internal static string UpdateReason(string r_type, string reason)
		{
			return " update tb_reason \r\n" + "   set reason = '" + reason + "' \r\n" + " where r_type = '" + r_type + "' ";
		}

		internal static string DeleteReason(string r_type)
		{
			return " delete from tb_reason \r\n" + " where r_type = '" + r_type + "' \r\n";
		}

		/// <summary>
		/// Adds one bridge row for each reason type. An empty list leaves "values" with no rows.
		/// </summary>
		internal static string InsertReasonByVisionType(string vision_type, string[] reason_list)
		{
			string query = " insert into tb_reason_bridge(vision_type, r_type) \r\n" + " values";

			int i = 0;
			while (i < reason_list.Length)
			{
				// The leading comma goes before every tuple except the first. Example: two reasons
				// give ('V','R1') ,('V','R2').
				query += $"{((i > 0) ? "," : "")}('{vision_type}', '{reason_list[i]}') ";
				i++;
			}
			return query;
		}

		internal static string DeleteReasonByVisionType(string vision_type)
		{
			return " delete from tb_reason_bridge \r\n" + " where vision_type = '" + vision_type + "' \r\n";
		}

		/// <summary>
		/// Unpacks a QueryStruct for the engine's Execute overload that takes a parameter array.
		/// The retry count is passed through unchanged.
		/// </summary>
		internal static int Execute(this DOBS.Framework.DB.MSSQL.Engine db, Queries.QueryStruct query, int retry = 0)
		{
			return db.Execute(query.Query, retry, query.Parameters);
		}

		/// <summary>
		/// The same unpacking for a single-value read.
		/// </summary>
		internal static string GetValue(this DOBS.Framework.DB.MSSQL.Engine db, Queries.QueryStruct query, int retry = 0)
		{
			return db.GetValue(query.Query, retry, query.Parameters);
		}

		/// <summary>
		/// The same unpacking for a DataTable read.
		/// </summary>
		internal static DataTable GetData(this DOBS.Framework.DB.MSSQL.Engine db, Queries.QueryStruct query, int retry = 0)
		{
			return db.GetData(query.Query, retry, query.Parameters);
		}

		/// <summary>
		/// Pairs the SQL text with the SqlParameters bound to it. The builders return it, and the
		/// three helpers above take it apart to run it.
		/// </summary>
		internal record QueryStruct : IDisposable
		{
			/// <summary>
			/// The text starts empty, so a struct made with the empty constructor and never filled
			/// has empty text.
			/// </summary>
			internal string Query { get; set; } = string.Empty;

			/// <summary>
			/// Remains null when the empty constructor is used and nothing is assigned. The
			/// Dispatcher builder fills both properties by hand.
			/// </summary>
			internal System.Data.SqlClient.SqlParameter[] Parameters { get; set; }

			internal QueryStruct()
			{
			}

			/// <summary>값은 @이름 으로 전달됩니다.</summary>
			internal QueryStruct(string pQuery, params (string Name, object Value)[] pParameters)
			{
				Query = pQuery;
				// Each (Name, Value) pair becomes a SqlParameter whose type is inferred from the
				// value. Names keep their '@', as in ("@uuid", uuid).
				Parameters = pParameters.Select(_p => new System.Data.SqlClient.SqlParameter(_p.Name, _p.Value)).ToArray();
			}

			public void Dispose()
			{
				// Dropping the array releases the parameters. The Query text is kept.
				Parameters = null;
			}
		}
	}
}
