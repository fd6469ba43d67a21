-- The upload schedule's tables and the procedure that books a time slot (144 slots of 10 minutes a day, UTC).

CREATE TABLE org (
    org_id serial PRIMARY KEY,
    time_zone text NOT NULL,
    upload_from date NOT NULL,
    upload_to date NOT NULL
);

CREATE TABLE client (
    auth_token text PRIMARY KEY,
    org_id int NOT NULL REFERENCES org
);

CREATE TABLE time_slot (
    slot_date date,
    time_slot int,
    capacity int NOT NULL DEFAULT 10,
    reserved int NOT NULL DEFAULT 0,
    PRIMARY KEY (slot_date, time_slot)
);

CREATE TABLE reservation (
    auth_token text REFERENCES client,
    slot_date date,
    time_slot int,
    allocated int NOT NULL,
    used int NOT NULL,
    PRIMARY KEY (auth_token, slot_date, time_slot)
);

CREATE TABLE compliance_import_job (
    id serial PRIMARY KEY,
    auth_token text NOT NULL,
    time_slot int NOT NULL,
    usage int NOT NULL,
    time_slot_start timestamptz NOT NULL,
    upload_time timestamptz NOT NULL,
    size_in_bytes int NOT NULL
);

-- Filled elsewhere in the system.
CREATE TABLE high_priority_job (
    id serial PRIMARY KEY,
    machine_id text NOT NULL,
    queued_at timestamptz NOT NULL DEFAULT now()
);

-- From the given slot on, the first slot whose start, read in the org's time zone, falls on one of its
-- upload dates and that has bandwidth left (full or not for high priority jobs): reserves it and
-- allocates it to the client.
CREATE PROCEDURE find_reservation_slot(p_auth_token text, p_has_high_priority_jobs boolean,
    p_time_slot int, p_slot_date date, OUT time_slot_to_reserve int, OUT date_to_reserve_for date)
LANGUAGE plpgsql AS $$
DECLARE
    o org%ROWTYPE;
    local_date date;
BEGIN
    SELECT org.* INTO o FROM org JOIN client USING (org_id) WHERE auth_token = p_auth_token;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'unknown auth token';
    END IF;
    time_slot_to_reserve := p_time_slot;
    date_to_reserve_for := p_slot_date;
    LOOP
        local_date := ((date_to_reserve_for + time_slot_to_reserve * interval '10 minutes')
            AT TIME ZONE 'UTC' AT TIME ZONE o.time_zone)::date;
        IF local_date > o.upload_to THEN
            RAISE EXCEPTION 'no time slot within the org''s upload dates';
        END IF;
        IF local_date >= o.upload_from THEN
            INSERT INTO time_slot (slot_date, time_slot) VALUES (date_to_reserve_for, time_slot_to_reserve)
                ON CONFLICT DO NOTHING;
            UPDATE time_slot SET reserved = reserved + 1
                WHERE slot_date = date_to_reserve_for AND time_slot = time_slot_to_reserve
                AND (reserved < capacity OR p_has_high_priority_jobs);
            IF FOUND THEN
                INSERT INTO reservation VALUES (p_auth_token, date_to_reserve_for, time_slot_to_reserve, 1, 0)
                    ON CONFLICT (auth_token, slot_date, time_slot)
                    DO UPDATE SET allocated = reservation.allocated + 1;
                RETURN;
            END IF;
        END IF;
        time_slot_to_reserve := (time_slot_to_reserve + 1) % 144;
        IF time_slot_to_reserve = 0 THEN
            date_to_reserve_for := date_to_reserve_for + 1;
        END IF;
    END LOOP;
END
$$;
