-- The initial SchoolMS schema. Dates are 'yyyy-MM-dd' text, timestamps UTC ISO-8601 text,
-- money whole paise, flags 0/1 and enums their names as text.

-- ---------------------------------------------------------------- school, settings, users

CREATE TABLE school_profile (
    id             INTEGER PRIMARY KEY,
    name           TEXT NOT NULL,
    address        TEXT NOT NULL DEFAULT '',
    city           TEXT NOT NULL DEFAULT '',
    state          TEXT NOT NULL DEFAULT '',
    pincode        TEXT NOT NULL DEFAULT '',
    phone          TEXT NOT NULL DEFAULT '',
    email          TEXT NOT NULL DEFAULT '',
    board          TEXT NOT NULL DEFAULT '',
    affiliation_no TEXT NOT NULL DEFAULT '',
    logo           BLOB,
    updated_at     TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
);

CREATE TABLE app_settings (
    key        TEXT PRIMARY KEY,
    value      TEXT NOT NULL,
    updated_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
);

CREATE TABLE users (
    id            INTEGER PRIMARY KEY,
    username      TEXT NOT NULL UNIQUE,
    full_name     TEXT NOT NULL,
    role          TEXT NOT NULL,
    password_hash TEXT NOT NULL,
    is_active     INTEGER NOT NULL DEFAULT 1,
    last_login_at TEXT,
    created_at    TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    updated_at    TEXT
);

CREATE TABLE audit_log (
    id        INTEGER PRIMARY KEY,
    at        TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    user_id   INTEGER REFERENCES users (id),
    action    TEXT NOT NULL,
    entity    TEXT NOT NULL,
    entity_id INTEGER,
    details   TEXT
);

-- ---------------------------------------------------------------- academics

CREATE TABLE academic_sessions (
    id         INTEGER PRIMARY KEY,
    name       TEXT NOT NULL,
    start_date TEXT NOT NULL,
    end_date   TEXT NOT NULL,
    is_current INTEGER NOT NULL DEFAULT 0
);

-- At most one current session.
CREATE UNIQUE INDEX ux_academic_sessions_current ON academic_sessions (is_current) WHERE is_current = 1;

CREATE TABLE classes (
    id            INTEGER PRIMARY KEY,
    name          TEXT NOT NULL UNIQUE,
    display_order INTEGER NOT NULL DEFAULT 0
);

-- A class may be deleted only while no one was ever enrolled in it; its sections and its
-- per-class settings go with it.
CREATE TABLE sections (
    id       INTEGER PRIMARY KEY,
    class_id INTEGER NOT NULL REFERENCES classes (id) ON DELETE CASCADE,
    name     TEXT NOT NULL,
    UNIQUE (class_id, name)
);

-- ---------------------------------------------------------------- students

CREATE TABLE students (
    id              INTEGER PRIMARY KEY,
    admission_no    TEXT NOT NULL UNIQUE,
    admission_date  TEXT NOT NULL,
    name            TEXT NOT NULL,
    gender          TEXT NOT NULL,
    date_of_birth   TEXT,
    father_name     TEXT NOT NULL DEFAULT '',
    mother_name     TEXT NOT NULL DEFAULT '',
    guardian_name   TEXT NOT NULL DEFAULT '',
    mobile          TEXT NOT NULL DEFAULT '',
    alt_mobile      TEXT NOT NULL DEFAULT '',
    email           TEXT NOT NULL DEFAULT '',
    address         TEXT NOT NULL DEFAULT '',
    city            TEXT NOT NULL DEFAULT '',
    state           TEXT NOT NULL DEFAULT '',
    pincode         TEXT NOT NULL DEFAULT '',
    category        TEXT NOT NULL DEFAULT '',
    religion        TEXT NOT NULL DEFAULT '',
    blood_group     TEXT NOT NULL DEFAULT '',
    aadhaar         TEXT NOT NULL DEFAULT '',
    previous_school TEXT NOT NULL DEFAULT '',
    documents       TEXT NOT NULL DEFAULT '',
    notes           TEXT NOT NULL DEFAULT '',
    status          TEXT NOT NULL DEFAULT 'Active',
    left_date       TEXT,
    left_reason     TEXT NOT NULL DEFAULT '',
    created_by      INTEGER REFERENCES users (id),
    created_at      TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    updated_at      TEXT
);

-- One enrollment per student and session.
CREATE TABLE student_enrollments (
    id         INTEGER PRIMARY KEY,
    student_id INTEGER NOT NULL REFERENCES students (id),
    session_id INTEGER NOT NULL REFERENCES academic_sessions (id),
    class_id   INTEGER NOT NULL REFERENCES classes (id),
    section_id INTEGER REFERENCES sections (id),
    roll_no    INTEGER,
    UNIQUE (student_id, session_id)
);

CREATE INDEX ix_student_enrollments_session_class ON student_enrollments (session_id, class_id, section_id);
CREATE INDEX ix_student_enrollments_class ON student_enrollments (class_id);
CREATE INDEX ix_student_enrollments_section ON student_enrollments (section_id);

CREATE TABLE student_photos (
    student_id INTEGER PRIMARY KEY REFERENCES students (id),
    photo      BLOB NOT NULL
);

-- ---------------------------------------------------------------- attendance

CREATE TABLE holidays (
    date TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE student_attendance (
    id            INTEGER PRIMARY KEY,
    enrollment_id INTEGER NOT NULL REFERENCES student_enrollments (id),
    date          TEXT NOT NULL,
    status        TEXT NOT NULL,
    remarks       TEXT NOT NULL DEFAULT '',
    marked_by     INTEGER NOT NULL REFERENCES users (id),
    marked_at     TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    UNIQUE (enrollment_id, date)
);

CREATE INDEX ix_student_attendance_date ON student_attendance (date);

-- ---------------------------------------------------------------- staff and payroll

CREATE TABLE staff (
    id            INTEGER PRIMARY KEY,
    employee_code TEXT NOT NULL UNIQUE,
    name          TEXT NOT NULL,
    designation   TEXT NOT NULL DEFAULT '',
    department    TEXT NOT NULL DEFAULT '',
    gender        TEXT NOT NULL,
    mobile        TEXT NOT NULL DEFAULT '',
    email         TEXT NOT NULL DEFAULT '',
    join_date     TEXT NOT NULL,
    date_of_birth TEXT,
    address       TEXT NOT NULL DEFAULT '',
    qualification TEXT NOT NULL DEFAULT '',
    is_active     INTEGER NOT NULL DEFAULT 1,
    left_date     TEXT,
    created_at    TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    updated_at    TEXT
);

CREATE TABLE staff_attendance (
    id        INTEGER PRIMARY KEY,
    staff_id  INTEGER NOT NULL REFERENCES staff (id),
    date      TEXT NOT NULL,
    status    TEXT NOT NULL,
    remarks   TEXT NOT NULL DEFAULT '',
    marked_by INTEGER NOT NULL REFERENCES users (id),
    marked_at TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    UNIQUE (staff_id, date)
);

CREATE INDEX ix_staff_attendance_date ON staff_attendance (date);

-- cap is in paise; percentages elsewhere are in hundredths of a percent.
CREATE TABLE salary_components (
    id            INTEGER PRIMARY KEY,
    name          TEXT NOT NULL UNIQUE,
    kind          TEXT NOT NULL,
    calc          TEXT NOT NULL,
    cap           INTEGER,
    is_basic      INTEGER NOT NULL DEFAULT 0,
    display_order INTEGER NOT NULL DEFAULT 0,
    is_active     INTEGER NOT NULL DEFAULT 1
);

-- Basic is the anchor of every structure; the program never creates it.
INSERT INTO salary_components (name, kind, calc, is_basic, display_order, is_active)
VALUES ('Basic', 'Earning', 'Fixed', 1, 1, 1);

-- value is paise for an amount, hundredths of a percent for a percentage.
CREATE TABLE staff_salary (
    staff_id     INTEGER NOT NULL REFERENCES staff (id),
    component_id INTEGER NOT NULL REFERENCES salary_components (id),
    value        INTEGER NOT NULL,
    PRIMARY KEY (staff_id, component_id)
);

CREATE TABLE staff_pay_details (
    staff_id     INTEGER PRIMARY KEY REFERENCES staff (id),
    payment_mode TEXT NOT NULL,
    bank_name    TEXT NOT NULL DEFAULT '',
    bank_account TEXT NOT NULL DEFAULT '',
    ifsc         TEXT NOT NULL DEFAULT '',
    pan          TEXT NOT NULL DEFAULT '',
    uan          TEXT NOT NULL DEFAULT ''
);

CREATE TABLE staff_advances (
    id               INTEGER PRIMARY KEY,
    staff_id         INTEGER NOT NULL REFERENCES staff (id),
    given_on         TEXT NOT NULL,
    amount           INTEGER NOT NULL,
    monthly_recovery INTEGER NOT NULL,
    remarks          TEXT NOT NULL DEFAULT '',
    created_by       INTEGER REFERENCES users (id),
    created_at       TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
);

CREATE INDEX ix_staff_advances_staff ON staff_advances (staff_id);

-- month is the 'yyyy-MM' key.
CREATE TABLE payroll_runs (
    id            INTEGER PRIMARY KEY,
    month         TEXT NOT NULL UNIQUE,
    days_in_month INTEGER NOT NULL,
    status        TEXT NOT NULL DEFAULT 'Draft',
    paid_on       TEXT,
    created_by    INTEGER REFERENCES users (id),
    created_at    TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    finalized_by  INTEGER REFERENCES users (id),
    finalized_at  TEXT
);

-- A slip keeps its inputs and results frozen: amounts in paise, LOP in tenths of a day,
-- structure, earnings, deductions and staff as JSON.
CREATE TABLE payroll_slips (
    id                   INTEGER PRIMARY KEY,
    run_id               INTEGER NOT NULL REFERENCES payroll_runs (id),
    staff_id             INTEGER NOT NULL REFERENCES staff (id),
    lop_tenths           INTEGER NOT NULL DEFAULT 0,
    suggested_lop_tenths INTEGER NOT NULL DEFAULT 0,
    other_earnings       INTEGER NOT NULL DEFAULT 0,
    other_deductions     INTEGER NOT NULL DEFAULT 0,
    advance_recovery     INTEGER NOT NULL DEFAULT 0,
    gross                INTEGER NOT NULL,
    total_deductions     INTEGER NOT NULL,
    net                  INTEGER NOT NULL,
    structure            TEXT NOT NULL,
    earnings             TEXT NOT NULL,
    deductions           TEXT NOT NULL,
    staff                TEXT NOT NULL,
    remarks              TEXT NOT NULL DEFAULT '',
    UNIQUE (run_id, staff_id)
);

CREATE INDEX ix_payroll_slips_staff ON payroll_slips (staff_id);

-- ---------------------------------------------------------------- exams

CREATE TABLE subjects (
    id            INTEGER PRIMARY KEY,
    name          TEXT NOT NULL UNIQUE,
    code          TEXT NOT NULL DEFAULT '',
    display_order INTEGER NOT NULL DEFAULT 0,
    is_active     INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE class_subjects (
    session_id INTEGER NOT NULL REFERENCES academic_sessions (id),
    class_id   INTEGER NOT NULL REFERENCES classes (id) ON DELETE CASCADE,
    subject_id INTEGER NOT NULL REFERENCES subjects (id),
    PRIMARY KEY (session_id, class_id, subject_id)
);

CREATE TABLE exams (
    id            INTEGER PRIMARY KEY,
    session_id    INTEGER NOT NULL REFERENCES academic_sessions (id),
    name          TEXT NOT NULL,
    display_order INTEGER NOT NULL DEFAULT 0,
    start_date    TEXT,
    UNIQUE (session_id, name)
);

-- Marks are whole tenths: 1000 is 100 marks. An exam without marks may be deleted, and its
-- papers go with it.
CREATE TABLE exam_papers (
    exam_id    INTEGER NOT NULL REFERENCES exams (id) ON DELETE CASCADE,
    class_id   INTEGER NOT NULL REFERENCES classes (id) ON DELETE CASCADE,
    subject_id INTEGER NOT NULL REFERENCES subjects (id),
    max_marks  INTEGER NOT NULL,
    pass_marks INTEGER NOT NULL,
    PRIMARY KEY (exam_id, class_id, subject_id)
);

CREATE TABLE marks (
    exam_id       INTEGER NOT NULL REFERENCES exams (id),
    enrollment_id INTEGER NOT NULL REFERENCES student_enrollments (id),
    subject_id    INTEGER NOT NULL REFERENCES subjects (id),
    marks         INTEGER,
    is_absent     INTEGER NOT NULL DEFAULT 0,
    entered_by    INTEGER REFERENCES users (id),
    entered_at    TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    PRIMARY KEY (exam_id, enrollment_id, subject_id)
);

CREATE INDEX ix_marks_enrollment ON marks (enrollment_id);

CREATE TABLE grade_bands (
    id          INTEGER PRIMARY KEY,
    min_percent REAL NOT NULL UNIQUE,
    grade       TEXT NOT NULL,
    remark      TEXT NOT NULL DEFAULT ''
);

CREATE TABLE result_remarks (
    enrollment_id INTEGER PRIMARY KEY REFERENCES student_enrollments (id),
    remarks       TEXT NOT NULL DEFAULT ''
);

-- ---------------------------------------------------------------- fees

CREATE TABLE fee_heads (
    id            INTEGER PRIMARY KEY,
    name          TEXT NOT NULL UNIQUE,
    frequency     TEXT NOT NULL,
    is_optional   INTEGER NOT NULL DEFAULT 0,
    display_order INTEGER NOT NULL DEFAULT 0,
    is_active     INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE fee_structures (
    session_id  INTEGER NOT NULL REFERENCES academic_sessions (id),
    class_id    INTEGER NOT NULL REFERENCES classes (id) ON DELETE CASCADE,
    fee_head_id INTEGER NOT NULL REFERENCES fee_heads (id),
    amount      INTEGER NOT NULL,
    PRIMARY KEY (session_id, class_id, fee_head_id)
);

CREATE INDEX ix_fee_structures_head ON fee_structures (fee_head_id);

-- The optional heads assigned to a student in a session.
CREATE TABLE student_fee_heads (
    student_id  INTEGER NOT NULL REFERENCES students (id),
    session_id  INTEGER NOT NULL REFERENCES academic_sessions (id),
    fee_head_id INTEGER NOT NULL REFERENCES fee_heads (id),
    PRIMARY KEY (student_id, session_id, fee_head_id)
);

CREATE INDEX ix_student_fee_heads_session ON student_fee_heads (session_id);
CREATE INDEX ix_student_fee_heads_head ON student_fee_heads (fee_head_id);

-- value is a percentage or paise, by kind; one concession per student, session and head.
CREATE TABLE concessions (
    id          INTEGER PRIMARY KEY,
    student_id  INTEGER NOT NULL REFERENCES students (id),
    session_id  INTEGER NOT NULL REFERENCES academic_sessions (id),
    fee_head_id INTEGER NOT NULL REFERENCES fee_heads (id),
    kind        TEXT NOT NULL,
    value       INTEGER NOT NULL,
    reason      TEXT NOT NULL DEFAULT '',
    UNIQUE (session_id, student_id, fee_head_id)
);

CREATE INDEX ix_concessions_head ON concessions (fee_head_id);

-- Receipt numbers are never reused, cancelled receipts included.
CREATE TABLE fee_receipts (
    id            INTEGER PRIMARY KEY,
    receipt_no    INTEGER NOT NULL UNIQUE,
    receipt_date  TEXT NOT NULL,
    student_id    INTEGER NOT NULL REFERENCES students (id),
    session_id    INTEGER NOT NULL REFERENCES academic_sessions (id),
    class_section TEXT NOT NULL DEFAULT '',
    lines_total   INTEGER NOT NULL,
    fine          INTEGER NOT NULL DEFAULT 0,
    discount      INTEGER NOT NULL DEFAULT 0,
    total         INTEGER NOT NULL,
    payment_mode  TEXT NOT NULL,
    reference     TEXT NOT NULL DEFAULT '',
    remarks       TEXT NOT NULL DEFAULT '',
    created_by    INTEGER NOT NULL REFERENCES users (id),
    created_at    TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    is_cancelled  INTEGER NOT NULL DEFAULT 0,
    cancelled_by  INTEGER REFERENCES users (id),
    cancel_reason TEXT NOT NULL DEFAULT '',
    cancelled_at  TEXT
);

CREATE INDEX ix_fee_receipts_date ON fee_receipts (receipt_date);
CREATE INDEX ix_fee_receipts_session_student ON fee_receipts (session_id, student_id);
CREATE INDEX ix_fee_receipts_student ON fee_receipts (student_id);

CREATE TABLE fee_receipt_items (
    id           INTEGER PRIMARY KEY,
    receipt_id   INTEGER NOT NULL REFERENCES fee_receipts (id),
    fee_head_id  INTEGER NOT NULL REFERENCES fee_heads (id),
    period_key   TEXT NOT NULL,
    period_label TEXT NOT NULL,
    amount       INTEGER NOT NULL
);

CREATE INDEX ix_fee_receipt_items_receipt ON fee_receipt_items (receipt_id);
CREATE INDEX ix_fee_receipt_items_head ON fee_receipt_items (fee_head_id);

-- ---------------------------------------------------------------- certificates

-- Serials count per type and are never reused; fields is the JSON object of the wording.
CREATE TABLE certificates (
    id            INTEGER PRIMARY KEY,
    type          TEXT NOT NULL,
    serial_no     INTEGER NOT NULL,
    student_id    INTEGER NOT NULL REFERENCES students (id),
    session_id    INTEGER REFERENCES academic_sessions (id),
    issued_on     TEXT NOT NULL,
    fields        TEXT NOT NULL DEFAULT '{}',
    is_cancelled  INTEGER NOT NULL DEFAULT 0,
    cancel_reason TEXT NOT NULL DEFAULT '',
    cancelled_by  INTEGER REFERENCES users (id),
    cancelled_at  TEXT,
    created_by    INTEGER NOT NULL REFERENCES users (id),
    created_at    TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
    UNIQUE (type, serial_no)
);

CREATE INDEX ix_certificates_student ON certificates (student_id);
-- One transfer certificate per student that is not cancelled.
CREATE UNIQUE INDEX ux_certificates_transfer ON certificates (student_id) WHERE type = 'Transfer' AND is_cancelled = 0;
