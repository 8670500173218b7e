-- PELRIMEX database schema for PostgreSQL 15 (stands in for the original SQL Server database).
--
-- The application's DB engine rewrites the given T-SQL before it runs here (SYSDATETIME() ->
-- localtimestamp, isnull( -> coalesce(, with(nolock) dropped, dateadd(unit, n, x) ->
-- dateadd('unit', n, x), convert(type, x[, style]) -> convert('type', x[, style]), top N -> limit N,
-- exec dbo.name args -> select * from name(args), [group]/[rank]/[filename] -> double quotes,
-- "delete tb_x where" -> "delete from tb_x where"). This file supplies the tables and columns the
-- queries name, the helper functions that the rewrite targets, and the stored procedures / table
-- functions that the code calls.
--
-- Load into a database with:  psql -v ON_ERROR_STOP=1 -f db/schema.sql
-- The drops at the top make it loadable again into the same database (existing data is lost).

set client_min_messages = warning;

-- ---------------------------------------------------------------------------------------------
-- Drops
-- ---------------------------------------------------------------------------------------------
drop function if exists getoldwaitcell(varchar) cascade;
drop function if exists getworkcell2(varchar) cascade;
drop function if exists endwork(varchar, varchar, varchar, integer, varchar, varchar, varchar) cascade;
drop function if exists working(varchar) cascade;
drop function if exists updatelive(varchar) cascade;
drop function if exists deleteuser(varchar, varchar) cascade;
drop function if exists updateuser(varchar, varchar, varchar, varchar, integer, varchar, varchar) cascade;
drop function if exists createuser(varchar, varchar, varchar, varchar, integer, varchar, varchar) cascade;
drop function if exists checkadmin(varchar, varchar) cascade;
drop function if exists convert(text, anyelement, integer) cascade;
drop function if exists dateadd(text, integer, timestamp) cascade;
drop function if exists text_ts_ge(text, timestamp) cascade;
drop function if exists text_ts_gt(text, timestamp) cascade;
drop function if exists text_ts_le(text, timestamp) cascade;
drop function if exists text_ts_lt(text, timestamp) cascade;

drop table if exists tb_enviroment cascade;
drop table if exists tb_user cascade;
drop table if exists tb_user_hist cascade;
drop table if exists tb_authority_key cascade;
drop table if exists tb_review_pc cascade;
drop table if exists tb_review_pc_del_hist cascade;
drop table if exists tb_review_info cascade;
drop table if exists tb_eqp_list cascade;
drop table if exists tb_eqp_del_hist cascade;
drop table if exists tb_dispatch_eqp cascade;
drop table if exists tb_dispatch_del_hist cascade;
drop table if exists tb_dispatch_rule cascade;
drop table if exists tb_cur_product cascade;
drop table if exists tb_hist_product cascade;
drop table if exists tb_del_reserve_cur_product cascade;
drop table if exists tb_skip_data cascade;
drop table if exists tb_insp_eqp_list cascade;
drop table if exists tb_davinci_hist cascade;
drop table if exists tb_spc_hist cascade;
drop table if exists tb_reason cascade;
drop table if exists tb_reason_bridge cascade;

-- ---------------------------------------------------------------------------------------------
-- Settings
-- ---------------------------------------------------------------------------------------------

-- Key/value settings: (SERVER, LOG_LEVEL), (FTP, DFS_CLUxx), (ALLOWABLE, QUANTITY), S9F9, ...
create table tb_enviroment (
    code1       varchar     not null,
    code2       varchar     not null,
    value_i     integer,
    value_s     varchar,
    comment     text,
    primary key (code1, code2)
);

-- ---------------------------------------------------------------------------------------------
-- Users, review PCs, licences
-- ---------------------------------------------------------------------------------------------

create table tb_user (
    user_id         varchar     not null primary key,
    password        varchar,
    name            varchar,
    depart          varchar,
    "group"         integer,                    -- authority: 0/1 admin (CADM passes), >1 no authority
    memo            text,
    state           varchar     not null default 'N',   -- 'Y' logged in, 'R' logout requested, 'N' out
    review_pc_ip    varchar,
    eqp_id          varchar,
    step            varchar,                    -- set unquoted (step = 1) but read as isnull(step, '')
    login_time      timestamp,
    logout_time     timestamp,
    live_time       timestamp,
    create_time     timestamp   default localtimestamp,
    create_user     varchar,
    update_time     timestamp,
    update_user     varchar
);

create table tb_user_hist (
    txn_time        timestamp,
    user_id         varchar,
    state           varchar,
    remain_job_cnt  integer,
    ip              varchar
);

create table tb_authority_key (
    unique_key      varchar     not null primary key,
    ip              varchar,
    pc_name         varchar,
    cr_time         timestamp
);

create table tb_review_pc (
    review_pc_ip    varchar     not null primary key,
    id              varchar,
    state           varchar     not null default 'N',
    last_insp_time  timestamp,
    create_time     timestamp,
    create_user     varchar,
    create_pc_ip    varchar,
    update_time     timestamp,
    update_user     varchar,
    update_pc_ip    varchar,
    comment         text
);

create table tb_review_pc_del_hist (
    txn_time        timestamp,
    review_pc_ip    varchar,
    id              varchar,
    create_time     timestamp,
    create_user     varchar,
    create_pc_ip    varchar,
    update_time     timestamp,
    update_user     varchar,
    update_pc_ip    varchar,
    state           varchar,
    last_insp_time  timestamp,
    comment         text,
    del_user        varchar,
    del_pc_ip       varchar
);

-- Per review PC settings (RVIF): LIMIT_TIME / SHORTCUT_KEY numbers, SOUND file name + bytes.
create table tb_review_info (
    review_pc_ip    varchar,
    type1           varchar,
    type2           varchar,
    value_i         integer,
    value_s         varchar,
    value_o         bytea
);

-- ---------------------------------------------------------------------------------------------
-- Equipment and dispatching
-- ---------------------------------------------------------------------------------------------

create table tb_eqp_list (
    eqp_id          varchar     not null primary key,
    loc_id          varchar,
    ftp_path        varchar,
    eqp_ip          varchar,
    state           varchar     not null default 'N',
    create_time     timestamp,
    create_user     varchar,
    create_pc_ip    varchar,
    update_time     timestamp,
    update_user     varchar,
    update_pc_ip    varchar,
    comment         text
);

create table tb_eqp_del_hist (
    txn_time        timestamp,
    eqp_id          varchar,
    loc_id          varchar,
    ftp_path        varchar,
    eqp_ip          varchar,
    create_time     timestamp,
    create_user     varchar,
    create_pc_ip    varchar,
    update_time     timestamp,
    update_user     varchar,
    update_pc_ip    varchar,
    comment         text,
    del_user        varchar,
    del_pc_ip       varchar
);

-- Which review PCs serve which equipment (type 1).
create table tb_dispatch_eqp (
    eqp_id          varchar,
    review_pc_ip    varchar,
    create_time     timestamp,
    create_user     varchar,
    create_pc_ip    varchar,
    comment         text
);

create table tb_dispatch_del_hist (
    txn_time        timestamp,
    eqp_id          varchar,
    review_pc_ip    varchar,
    create_time     timestamp,
    create_user     varchar,
    create_pc_ip    varchar,
    comment         text,
    del_user        varchar,
    del_pc_ip       varchar
);

-- Per user dispatch rules (type 2), from LOGN's EQP_LIST "j_file_name:insp_eqp_id:flag,...".
create table tb_dispatch_rule (
    user_id         varchar,
    sort_idx        integer,
    j_file_name     varchar,
    insp_eqp_id     varchar,
    flag            varchar
);

-- ---------------------------------------------------------------------------------------------
-- Products / vision cells. Both tables serve system type 1 (equipment products) and type 2
-- (vision cells) at once.
--
-- img_create_time is text ('yyyyMMddHHmmssfff', as the vision records carry it): the queries
-- compare it with such strings, and InsertSkipHist stores ''. One query compares it with
-- timestamps (between dateadd(HOUR,-1,SYSDATETIME()) and SYSDATETIME()); the operators
-- text >= timestamp etc. defined below make that run by formatting the timestamp the same way.
-- ---------------------------------------------------------------------------------------------

create table tb_cur_product (
    -- type 1: equipment products
    lot_id                  varchar,
    tray_id                 varchar,
    product_id              varchar,
    model                   varchar,
    eqp_id                  varchar,
    req_time                timestamp,
    review_pc_ip            varchar,
    state                   varchar,            -- 'W' waiting, 'R' accepted, 'S' started
    message                 text,
    -- type 2: vision cells (record fields of the vision result files, lower-cased)
    j_file_name             varchar,
    vision_type             varchar,
    img_create_time         varchar,            -- 'yyyyMMddHHmmssfff'
    insp_eqp_id             varchar,
    "order"                 integer,
    seq                     integer,
    cell_id                 varchar,
    defect_camera_location  varchar,
    defect_camara_number    integer,
    defect_screen_number    integer,
    image_judge             varchar,
    cell_final_judge        varchar,
    uuid                    varchar,
    pathnname               varchar,
    folderpath              varchar,
    filename                varchar,
    score                   double precision,
    rank                    integer,
    col1                    varchar,
    insp_eqp_nm             varchar,
    col2                    varchar,
    flag                    varchar,
    bbox                    varchar,
    ftp_path                varchar,
    -- inspection state: null waiting, 'W' handed to a user, 'R' accepted, 'H' hold, 'E' judged,
    -- 'K' skipped
    insp_state              varchar,
    insp_step               smallint,
    insp_start              timestamp,
    insp_user               varchar,
    insp_time               timestamp,          -- type 1 and type 2
    insp_judge              varchar,
    insp_end_cd             integer,
    insp_ng_cd              varchar,
    insp_ng_cause           varchar,
    insp2_user              varchar,
    insp2_time              timestamp,
    insp2_judge             varchar,
    insp2_end_cd            smallint,
    insp2_ng_cause          varchar,
    insp3_user              varchar,
    insp3_time              timestamp,
    insp3_judge             varchar,
    insp3_end_cd            smallint,
    insp3_ng_cause          varchar,
    insert_time             timestamp           default localtimestamp,
    update_time             timestamp
);

create table tb_hist_product (
    -- type 1
    req_time                timestamp,
    comp_time               timestamp,
    model                   varchar,
    lot_id                  varchar,
    tray_id                 varchar,
    product_id              varchar,
    eqp_id                  varchar,
    review_pc_ip            varchar,
    judge                   varchar,
    end_code                integer,
    user_id                 varchar,
    message                 text,
    insp_time               timestamp,          -- type 1 and type 2
    -- type 2
    j_file_name             varchar,
    insp_eqp_id             varchar,
    cell_id                 varchar,
    img_create_time         varchar,            -- 'yyyyMMddHHmmssfff' (or '')
    ftp_path                varchar,
    vision_type             varchar,
    defect_camera_location  varchar,
    defect_camara_number    integer,
    defect_screen_number    integer,
    image_judge             varchar,
    cell_final_judge        varchar,
    uuid                    varchar,
    pathnname               varchar,
    folderpath              varchar,
    filename                varchar,
    score                   double precision,
    rank                    integer,
    col1                    varchar,
    col2                    varchar,
    flag                    varchar,
    bbox                    varchar,
    insp_start              timestamp,
    insp_user               varchar,
    insp_judge              varchar,
    insp_end_cd             integer,
    insp_ng_cd              varchar,
    insp_ng_cause           varchar
);

-- Groups (j_file_name, insp_eqp_id, flag) reserved for deletion: they count as complete.
create table tb_del_reserve_cur_product (
    j_file_name     varchar,
    insp_eqp_id     varchar,
    flag            varchar,
    cr_time         timestamp                   -- reported to SPC+; its current rows go DEL_CUR_PRODUCT_INFO minutes later
);

-- Groups skipped by a user (SKIP); is_rpt_spc 'N' until reported to SPC+.
create table tb_skip_data (
    j_file_name     varchar,
    insp_eqp_id     varchar,
    flag            varchar,
    is_rpt_spc      varchar,
    tot_count       integer,
    insp_user       varchar,
    cr_time         timestamp
);

create table tb_insp_eqp_list (
    insp_eqp_id     varchar,
    vision_type     varchar,
    insp_eqp_nm     varchar,
    create_time     timestamp,
    comment         text
);

create table tb_davinci_hist (
    recv_time       timestamp,
    comp_time       timestamp,
    j_file_name     varchar,
    rcv_img_cnt     integer,
    img_cnt         integer,
    result          varchar,
    exception       text
);

create table tb_spc_hist (
    txn_time        timestamp,
    type            integer,
    insp_eqp_id     varchar,
    img_cnt         integer,
    file_name       varchar,
    rtn_cd          varchar,
    err_msg         text
);

create table tb_reason (
    r_type          varchar,
    reason          varchar,
    insp_eqp_id     varchar,
    sort_idx        integer
);

create table tb_reason_bridge (
    vision_type     varchar,
    r_type          varchar
);

-- ---------------------------------------------------------------------------------------------
-- Seed rows
-- ---------------------------------------------------------------------------------------------
insert into tb_enviroment(code1, code2, value_i, value_s, comment)
values ('SERVER', 'LOG_LEVEL', 1, '', 'server log level'),
       ('WEB_SOCKET', 'SPC', 3, 'ws://127.0.0.1:8084/ROS_send', 'SPC+ server (stubs/SpcServer) and tries'),
       ('DEL_CUR_PRODUCT_INFO', 'MINUTE', 10, '', 'minutes from the SPC+ report to the removal of the current rows');

-- ---------------------------------------------------------------------------------------------
-- Helpers for the rewritten T-SQL
-- ---------------------------------------------------------------------------------------------

-- dateadd('unit', n, x): T-SQL DATEADD. Units (case-insensitive): year/yy/yyyy, month/mm/m,
-- week/wk/ww, day/dd/d, hour/hh, minute/mi/n, second/ss/s, millisecond/ms.
create function dateadd(unit text, n integer, x timestamp)
returns timestamp
language plpgsql
immutable
as $$
begin
    case lower(trim(unit))
        when 'year', 'yy', 'yyyy' then return x + make_interval(years => n);
        when 'month', 'mm', 'm' then return x + make_interval(months => n);
        when 'week', 'wk', 'ww' then return x + make_interval(weeks => n);
        when 'day', 'dd', 'd' then return x + make_interval(days => n);
        when 'hour', 'hh' then return x + make_interval(hours => n);
        when 'minute', 'mi', 'n' then return x + make_interval(mins => n);
        when 'second', 'ss', 's' then return x + make_interval(secs => n);
        when 'millisecond', 'ms' then return x + make_interval(secs => n / 1000.0);
        else raise exception 'dateadd: unsupported unit "%"', unit;
    end case;
end;
$$;

-- convert('type', x[, style]): T-SQL CONVERT to a character type, as text.
--   style 120/20: 'YYYY-MM-DD HH24:MI:SS', 121/21: with milliseconds, 23: 'YYYY-MM-DD',
--   112: 'YYYYMMDD', 108: 'HH24:MI:SS' (for date/time values; other values ignore the style).
--   'char(n)' / 'varchar(n)' / 'nchar(n)' / 'nvarchar(n)' cut the result to n characters;
--   a type without a length gives the whole text, without padding.
create function convert(type text, x anyelement, style integer default null)
returns text
language plpgsql
stable
as $$
declare
    t       text := lower(regexp_replace(type, '\s', '', 'g'));
    ty      regtype := pg_typeof(x);
    v       text;
    len     integer;
begin
    if x is null then
        return null;
    end if;

    if style is not null and ty in ('timestamp without time zone'::regtype,
                                    'timestamp with time zone'::regtype, 'date'::regtype) then
        v := case style
                when 120 then to_char(x::text::timestamp, 'YYYY-MM-DD HH24:MI:SS')
                when 20  then to_char(x::text::timestamp, 'YYYY-MM-DD HH24:MI:SS')
                when 121 then to_char(x::text::timestamp, 'YYYY-MM-DD HH24:MI:SS.MS')
                when 21  then to_char(x::text::timestamp, 'YYYY-MM-DD HH24:MI:SS.MS')
                when 23  then to_char(x::text::timestamp, 'YYYY-MM-DD')
                when 112 then to_char(x::text::timestamp, 'YYYYMMDD')
                when 108 then to_char(x::text::timestamp, 'HH24:MI:SS')
                else x::text
             end;
    else
        v := x::text;
    end if;

    len := substring(t from '^n?(?:var)?char\((\d+)\)$')::integer;
    if len is not null then
        v := left(v, len);
    end if;

    return v;
end;
$$;

-- text <op> timestamp: lets a 'yyyyMMddHHmmssfff' text column (img_create_time) be compared with
-- timestamps, as in "img_create_time between dateadd('HOUR', -1, localtimestamp) and localtimestamp".
-- The timestamp is formatted as 'yyyyMMddHHmmssfff' and the two are compared as text.
create function text_ts_ge(a text, b timestamp) returns boolean
language sql stable strict as $$ select a >= to_char(b, 'YYYYMMDDHH24MISSMS') $$;
create function text_ts_gt(a text, b timestamp) returns boolean
language sql stable strict as $$ select a >  to_char(b, 'YYYYMMDDHH24MISSMS') $$;
create function text_ts_le(a text, b timestamp) returns boolean
language sql stable strict as $$ select a <= to_char(b, 'YYYYMMDDHH24MISSMS') $$;
create function text_ts_lt(a text, b timestamp) returns boolean
language sql stable strict as $$ select a <  to_char(b, 'YYYYMMDDHH24MISSMS') $$;

create operator >= (leftarg = text, rightarg = timestamp, function = text_ts_ge);
create operator >  (leftarg = text, rightarg = timestamp, function = text_ts_gt);
create operator <= (leftarg = text, rightarg = timestamp, function = text_ts_le);
create operator <  (leftarg = text, rightarg = timestamp, function = text_ts_lt);

-- ---------------------------------------------------------------------------------------------
-- Stored procedures (called as: select * from name(args))
-- ---------------------------------------------------------------------------------------------

-- checkadmin(user_id, password): one row, one value, for CADM:
--   no row   -> the ID does not exist
--   -1       -> wrong password
--   "group"  -> password matches; 0 or 1 passes, > 1 has no authority (a null group counts as 2)
create function checkadmin(p_user_id varchar, p_password varchar)
returns table (auth integer)
language sql
stable
as $$
    select case
               when coalesce(u.password, '') <> coalesce(p_password, '') then -1
               else coalesce(u."group", 2)
           end
      from tb_user u
     where u.user_id = p_user_id
$$;

-- createuser(user_id, password, name, depart, group, memo, act_user): adds a user.
-- Returns the number of rows added; an existing ID is an error.
create function createuser(p_user_id varchar, p_password varchar, p_name varchar, p_depart varchar,
                           p_group integer, p_memo varchar, p_act_user varchar)
returns integer
language plpgsql
as $$
begin
    if coalesce(trim(p_user_id), '') = '' then
        raise exception 'The user ID is empty.';
    end if;
    if exists (select 1 from tb_user where user_id = p_user_id) then
        raise exception 'The ''%'' ID already exists.', p_user_id;
    end if;

    insert into tb_user(user_id, password, name, depart, "group", memo, state, create_time, create_user)
    values (p_user_id, p_password, p_name, p_depart, p_group, p_memo, 'N', localtimestamp, p_act_user);
    return 1;
end;
$$;

-- updateuser(user_id, password, name, depart, group, memo, act_user): changes a user; an empty
-- password keeps the old one. Returns the number of rows changed; an unknown ID is an error.
create function updateuser(p_user_id varchar, p_password varchar, p_name varchar, p_depart varchar,
                           p_group integer, p_memo varchar, p_act_user varchar)
returns integer
language plpgsql
as $$
declare
    n integer;
begin
    update tb_user
       set password    = case when coalesce(p_password, '') = '' then password else p_password end,
           name        = p_name,
           depart      = p_depart,
           "group"     = p_group,
           memo        = p_memo,
           update_time = localtimestamp,
           update_user = p_act_user
     where user_id = p_user_id;
    get diagnostics n = row_count;
    if n = 0 then
        raise exception 'The ''%'' ID does not exist.', p_user_id;
    end if;
    return n;
end;
$$;

-- deleteuser(user_id, act_user): removes a user. Returns the number of rows removed; an unknown
-- ID is an error.
create function deleteuser(p_user_id varchar, p_act_user varchar)
returns integer
language plpgsql
as $$
declare
    n integer;
begin
    delete from tb_user where user_id = p_user_id;
    get diagnostics n = row_count;
    if n = 0 then
        raise exception 'The ''%'' ID does not exist.', p_user_id;
    end if;
    return n;
end;
$$;

-- updatelive(user_id): LINK heartbeat, tb_user.live_time = now. Returns rows changed.
create function updatelive(p_user_id varchar)
returns integer
language plpgsql
as $$
declare
    n integer;
begin
    update tb_user set live_time = localtimestamp where user_id = p_user_id;
    get diagnostics n = row_count;
    return n;
end;
$$;

-- working(uuid): type 2 RREQ_R accept, the cell goes to insp_state 'R'. A cell that is already
-- held, judged or skipped ('H', 'E', 'K') is left alone. Returns rows changed.
create function working(p_uuid varchar)
returns integer
language plpgsql
as $$
declare
    n integer;
begin
    update tb_cur_product
       set insp_state  = 'R',
           update_time = localtimestamp
     where uuid = p_uuid
       and (insp_state is null or insp_state not in ('H', 'E', 'K'));
    get diagnostics n = row_count;
    return n;
end;
$$;

-- endwork(user_id, uuid, judge, end_cd, ng_cd, insp_cause, img_path): type 2 REND. Stores the
-- judge on the cell (insp_state 'E'; an empty user_id keeps insp_user) and writes its
-- tb_hist_product row (ftp_path = img_path, or the cell's ftp_path when img_path is empty).
-- Returns the number of cells judged (0 when the uuid is unknown).
create function endwork(p_user_id varchar, p_uuid varchar, p_judge varchar, p_end_cd integer,
                        p_ng_cd varchar, p_insp_cause varchar, p_img_path varchar)
returns integer
language plpgsql
as $$
declare
    n integer;
begin
    update tb_cur_product
       set insp_state    = 'E',
           insp_user     = case when coalesce(p_user_id, '') <> '' then p_user_id else insp_user end,
           insp_time     = localtimestamp,
           insp_judge    = p_judge,
           insp_end_cd   = p_end_cd,
           insp_ng_cd    = p_ng_cd,
           insp_ng_cause = p_insp_cause,
           update_time   = localtimestamp
     where uuid = p_uuid;
    get diagnostics n = row_count;

    if n > 0 then
        insert into tb_hist_product(insp_time, j_file_name, eqp_id, insp_eqp_id, lot_id, cell_id, img_create_time,
                                    ftp_path, vision_type, defect_camera_location, defect_camara_number,
                                    defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath,
                                    filename, score, rank, col1, col2, flag, bbox, insp_start, insp_user,
                                    insp_judge, insp_end_cd, insp_ng_cd, insp_ng_cause)
        select insp_time, j_file_name, eqp_id, insp_eqp_id, lot_id, cell_id, img_create_time,
               coalesce(nullif(p_img_path, ''), ftp_path), vision_type, defect_camera_location, defect_camara_number,
               defect_screen_number, image_judge, cell_final_judge, uuid, pathnname, folderpath,
               filename, score, rank, col1, col2, flag, bbox, insp_start, insp_user,
               insp_judge, insp_end_cd, insp_ng_cd, insp_ng_cause
          from tb_cur_product
         where uuid = p_uuid;
    end if;

    return n;
end;
$$;

-- getWorkCell2(user_id): type 2 dispatch. The next cell to hand this user: a waiting cell
-- (insp_state null) whose (j_file_name, insp_eqp_id, flag) matches one of the user's
-- tb_dispatch_rule rows (in a rule, a null, '' or '*' part matches anything), taking the rules
-- in sort_idx order and, within a rule, the oldest cell first (img_create_time, rank, seq, uuid).
-- Groups reserved for deletion (tb_del_reserve_cur_product) are not handed out. At most one row;
-- changes nothing (the caller marks the cell, under its own lock). Both return whole cell rows.
create function getworkcell2(p_user_id varchar)
returns setof tb_cur_product
language sql
stable
as $$
    select c.*
      from tb_dispatch_rule r
      join tb_cur_product c
        on (coalesce(r.j_file_name, '') in ('', '*') or c.j_file_name = r.j_file_name)
       and (coalesce(r.insp_eqp_id, '') in ('', '*') or c.insp_eqp_id = r.insp_eqp_id)
       and (coalesce(r.flag, '') in ('', '*') or c.flag = r.flag)
     where r.user_id = p_user_id
       and c.insp_state is null
       and c.uuid is not null
       and not exists (select 1
                         from tb_del_reserve_cur_product d
                        where d.j_file_name = c.j_file_name
                          and d.insp_eqp_id = c.insp_eqp_id
                          and d.flag = c.flag)
     order by r.sort_idx, c.img_create_time, c.rank, c.seq, c.uuid
     limit 1
$$;

-- getOldWaitCell(user_id): cells still assigned to this user and not finished (insp_state 'W'
-- or 'R' with insp_user = user_id), oldest first.
create function getoldwaitcell(p_user_id varchar)
returns setof tb_cur_product
language sql
stable
as $$
    select c.*
      from tb_cur_product c
     where c.insp_user = p_user_id
       and c.insp_state in ('W', 'R')
     order by c.img_create_time, c.rank, c.seq, c.uuid
$$;
