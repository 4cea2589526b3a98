-- Stand-in for the Oracle built-ins that the code's SQL calls, defined in PostgreSQL. Not Oracle:
-- only the forms the code uses. (sysdate, SEQ.nextval and the rest that PostgreSQL cannot take as
-- functions are rewritten by stubs/Oracle.DataAccess.)
create view dual as select 'X'::varchar(1) as dummy;

create function nvl(anycompatible, anycompatible) returns anycompatible
  language sql immutable as 'select coalesce($1, $2)';

-- decode(expr, search, result[, search, result], default): NULL matches NULL, as in Oracle.
create function decode(anyelement, anyelement, anycompatible, anycompatible) returns anycompatible
  language sql immutable as 'select case when $1 is not distinct from $2 then $3 else $4 end';
create function decode(anyelement, anyelement, anycompatible, anyelement, anycompatible, anycompatible)
  returns anycompatible language sql immutable as
  'select case when $1 is not distinct from $2 then $3 when $1 is not distinct from $4 then $5 else $6 end';

create function instr(text, text) returns int language sql immutable as 'select strpos($1, $2)';

-- add_months: the last day of a month goes to the last day of the target month, as in Oracle.
create function add_months(timestamp, int) returns timestamp language sql immutable as
  'select case when extract(day from $1 + interval ''1 day'') = 1
     then date_trunc(''month'', $1) + make_interval(months => $2 + 1) - interval ''1 day'' + ($1 - date_trunc(''day'', $1))
     else $1 + make_interval(months => $2) end';

create function to_char(text) returns text language sql immutable as 'select $1';

-- wm_concat: the values joined with ',', NULLs left out.
create schema wmsys;
create function wmsys.wm_concat_step(text, text) returns text language sql immutable as
  'select case when $2 is null then $1 when $1 is null then $2 else $1 || '','' || $2 end';
create aggregate wmsys.wm_concat(text) (sfunc = wmsys.wm_concat_step, stype = text);
